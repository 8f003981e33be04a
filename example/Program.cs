/*
 * A calling program: example <store folder> [users.xml]. Opens the user store in the folder,
 * adds the users of the XML file (into an empty store the first without the integrity check),
 * prints every user and the names whose record fails the check, and saves the current user.
 */
using System;
using uarm.Cfg;
using uarm.Stg;
using uarm.Usr;

if (args.Length == 0)
{
	Console.Error.WriteLine("usage: example <store folder> [users.xml]");
	return 1;
}

UarmCfg.Directories.Common.UsrStg = args[0];
UarmStg.Init();
uarmUsr.Init(true);

if (args.Length > 1)
{
	foreach (UserInfo ui in uarmUsr.Import(args[1]) ?? new UserInfo[0])
		Console.WriteLine("add {0}: {1}", ui.UserName, uarmUsr.AddUser(ui, UarmStg.Users.count > 0));
}

foreach (UserInfo ui in uarmUsr.GetUsers() ?? new UserInfo[0])
	Console.WriteLine("{0}\t{1}\t{2}", ui.UserName, ui.FullName, (int)ui.Role);

Console.WriteLine("broken records: [{0}]", string.Join(", ", uarmUsr.CheckRecordsOfUsersIntegrity()));
uarmUsr.Done();
return 0;

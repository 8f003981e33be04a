/*
 * Drives the user library the way a calling program does. Each test points the store folder at a
 * new temporary folder and opens the store, then adds, updates, deletes, reads and checks users
 * through uarmUsr. Where a test must see or alter the stored text, it reads the store file
 * directly. OpenWithTwo builds the shared two-user start, and Tamper edits the file behind the
 * library so the integrity check has a record to reject. The last two tests call UserInfo's Save
 * and Load directly.
 */
using System;
using System.IO;
using uarm.Cfg;
using uarm.Common.Tools;
using uarm.Stg;
using uarm.Usr;
using Xunit;

// The library keeps its state in statics, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace uarm.Usr.Tests
{
	public class UsrTests
	{
		/// <summary>
		/// Store file of the current test, set by Open; Tamper and the Break check read it.
		/// </summary>
		private static string strFile;

		// A new store in a temporary folder, opened as a calling program opens it.
		private static void Open()
		{
			// A new Guid per call gives each test an empty folder, so no test sees another's
			// records.
			UarmCfg.Directories.Common.UsrStg = Path.Combine(Path.GetTempPath(), "usr-tests-" + Guid.NewGuid());
			// The same path Storage builds for the store named "usr" that UarmStg.Init opens.
			strFile = Path.Combine(UarmCfg.Directories.Common.UsrStg, "usr", "usr.rec");
			UarmStg.Init();
		}

		private static UserInfo User(string name, int role = 1)
		{
			UserInfo ui = new UserInfo();
			ui.UserName = name;
			ui.FullName = "Full " + name;
			ui.Role = (UserRole)role;
			return ui;
		}

		// operator1 added into the empty store without the check, admin1 with it.
		private static void OpenWithTwo()
		{
			Open();
			UserInfo ui = User("operator1");
			ui.Options["k"] = "v";
			// The store is still empty, so this first add skips the check; 1 is the success result
			// in these tests.
			Assert.Equal(1, uarmUsr.AddUser(ui, false));
			Assert.Equal(1, uarmUsr.AddUser(User("admin1", 2)));
		}

		private static void Tamper()
		{
			// Changes operator1's full name in the file text, leaving its stored hash as it was.
			File.WriteAllText(strFile, File.ReadAllText(strFile).Replace("Full operator1", "Intruder"));
		}

		[Fact]
		public void InitRefusesUnopenedAndEmptyStore()
		{
			// Sets Users back to null through reflection, as before any UarmStg.Init call.
			typeof(UarmStg).GetProperty("Users").SetValue(null, null);
			Assert.Throws<OevException>(() => uarmUsr.Init(true));
			Open();
			Assert.Throws<OevException>(() => uarmUsr.Init(false));
			Assert.Empty(uarmUsr.Init(true));
		}

		[Fact]
		public void InitLoadsCurrentLogin()
		{
			Open();
			// Stored upper-case; the later asserts show the current login still matches it.
			uarmUsr.AddUser(User(uarmUsr.UserName.ToUpper(), 5), false);
			Assert.Empty(uarmUsr.Init(false));
			Assert.Equal(uarmUsr.UserName.ToUpper(), uarmUsr.Current.UserName);
			Assert.Equal((UserRole)5, uarmUsr.Role);
			Assert.True(uarmUsr.IsCurrent(uarmUsr.UserName.ToUpper()));
			Assert.False(uarmUsr.IsCurrent("no-such-user"));
		}

		[Fact]
		public void DoneStoresLastAccessAndOptions()
		{
			Open();
			uarmUsr.AddUser(User(uarmUsr.UserName), false);
			uarmUsr.Init(false);
			uarmUsr.Options["theme"] = "dark";
			uarmUsr.Done();
			UserInfo ui = uarmUsr.GetUser(uarmUsr.UserName);
			Assert.Equal("dark", ui.Options["theme"]);
			Assert.True(ui.LastAccess > DateTime.Now.AddMinutes(-1));
			Assert.Empty(uarmUsr.CheckRecordsOfUsersIntegrity());
		}

		[Fact]
		public void AddUserResults()
		{
			OpenWithTwo();
			// A name differing only in case gives 2 and a blank name gives 3; the count of 2 shows
			// neither was stored.
			Assert.Equal(2, uarmUsr.AddUser(User("OPERATOR1")));
			Assert.Equal(3, uarmUsr.AddUser(User("  ")));
			Assert.Equal(2, UarmStg.Users.count);
		}

		[Fact]
		public void UpdUserRenewsHashAndKeepsOptions()
		{
			OpenWithTwo();
			UserInfo ui = User("Operator1", 7);
			ui.FullName = "New Name";
			Assert.True(uarmUsr.UpdUser(ui));
			ui = uarmUsr.GetUser("operator1");
			Assert.Equal("New Name", ui.FullName);
			Assert.Equal((UserRole)7, ui.Role);
			Assert.Equal("v", ui.Options["k"]);
			Assert.Equal(1, uarmUsr.AddUser(User("third")));
		}

		[Fact]
		public void DelUserRemovesRecord()
		{
			OpenWithTwo();
			Assert.True(uarmUsr.DelUser("ADMIN1"));
			Assert.Null(uarmUsr.GetUser("admin1"));
			Assert.Single(uarmUsr.GetUsers());
		}

		[Fact]
		public void TamperedStoreRefusesChanges()
		{
			OpenWithTwo();
			Tamper();
			Assert.Equal(new[] { "OPERATOR1" }, uarmUsr.CheckRecordsOfUsersIntegrity());
			// Once a record fails the check, adding returns 0 and marks the whole file Break="1";
			// the update and delete that follow are refused too.
			Assert.Equal(0, uarmUsr.AddUser(User("third")));
			Assert.Contains("Break=\"1\"", File.ReadAllText(strFile));
			Assert.False(uarmUsr.UpdUser(User("admin1", 3)));
			Assert.False(uarmUsr.DelUser("admin1"));
			Assert.Equal(2, UarmStg.Users.count);
		}

		[Fact]
		public void GetUserAndUsersWithAndWithoutOptions()
		{
			OpenWithTwo();
			Assert.Equal("v", uarmUsr.GetUser("OPERATOR1").Options["k"]);
			// With false the options are not read, so the key is absent.
			Assert.Null(uarmUsr.GetUser("operator1", false).Options["k"]);
			Assert.Equal(new[] { "operator1", "admin1" }, Array.ConvertAll(uarmUsr.GetUsers(), ui => ui.UserName));
			Assert.Null(uarmUsr.GetUsers(false)[0].Options["k"]);
			Assert.Null(uarmUsr.GetUser("nobody"));
		}

		[Fact]
		public void ImportReadsUsersOrGivesNull()
		{
			string strXml = Path.GetTempFileName();
			File.WriteAllText(strXml, "<userinfo><user username=\"u1\" fullname=\"User One\" role=\"4\"/></userinfo>");
			UserInfo ui = Assert.Single(uarmUsr.Import(strXml));
			Assert.Equal("User One", ui.FullName);
			Assert.Equal((UserRole)4, ui.Role);
			File.WriteAllText(strXml, "<userinfo/>");
			Assert.Null(uarmUsr.Import(strXml));
		}

		[Fact]
		public void IsUserPresentAsksTheMachine()
		{
			Assert.True(uarmUsr.IsUserPresent(uarmUsr.UserName.ToUpper()));
			Assert.False(uarmUsr.IsUserPresent("no-such-account-here"));
		}

		[Fact]
		public void UserInfoRoundTripGuardedByHash()
		{
			Open();
			UserInfo ui = User("operator1", 2);
			// Carries 600 ms, which the round trip drops, as the assert below expects.
			ui.LastChange = new DateTime(2026, 1, 2, 3, 4, 5, 600);
			ui.Modificator = "admin";
			ui.Options["k"] = "v";
			StorageAttributes attrs = UarmStg.Users.CreateAttributes();
			byte[] options;
			ui.Save(ref attrs, out options);
			UserInfo ui2 = UserInfo.Load(attrs, options);
			Assert.Equal(ui.LastChange.AddMilliseconds(-600), ui2.LastChange);
			Assert.Equal("admin", ui2.Modificator);
			Assert.Equal("v", ui2.Options["k"]);
			Assert.True(UserInfo.checkHash(attrs));
			// NICKNAME leaves the hash valid, while changing ROLE breaks it.
			attrs["NICKNAME"] = "OPERATOR1";
			Assert.True(UserInfo.checkHash(attrs));
			attrs["ROLE"] = "3";
			Assert.False(UserInfo.checkHash(attrs));
		}

		[Fact]
		public void MalformedOptionsKeepPairsReadBefore()
		{
			Open();
			UserInfo ui = User("operator1");
			ui.Options["a"] = "1";
			ui.Options["b"] = "2";
			StorageAttributes attrs = UarmStg.Users.CreateAttributes();
			byte[] options;
			ui.Save(ref attrs, out options);
			// Dropping the last byte cuts the second value short, so a is kept and b is missing.
			UserInfo ui2 = UserInfo.Load(attrs, options[..^1]);
			Assert.Equal("1", ui2.Options["a"]);
			Assert.Null(ui2.Options["b"]);
		}
	}
}

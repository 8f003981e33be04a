/*
 * Stand-in for the maker's kbr account tools, which can't be had here: the login names of this
 * machine's accounts, read from /etc/passwd.
 */
using System.Collections.Generic;
using System.IO;

namespace kbr.Tools.UserTools
{
	public static class UserTools
	{
		public static List<string> GetUsers()
		{
			List<string> users = new List<string>();
			foreach (string line in File.ReadAllLines("/etc/passwd"))
				if (line.Contains(':') && !line.StartsWith("#"))
					users.Add(line.Split(':')[0]);
			return users;
		}
	}
}

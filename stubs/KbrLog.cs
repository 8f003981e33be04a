/*
 * Stand-in for the maker's kbr logging, which can't be had here: one line a message to standard
 * error with the time, type, title and message.
 */
using System;

namespace kbr.Logs
{
	public enum LogMsgTypes
	{
		Warning,
		Error
	}

	public static class KbrLog
	{
		public static void Print(LogMsgTypes type, string title, string message)
		{
			Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1} {2}: {3}", DateTime.Now, type, title, message);
		}
	}
}

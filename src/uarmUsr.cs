/*
 * Keeps the record of the Windows account running the process and manages the user store
 * UarmStg.Users through static methods. Init must run first: it checks the store, loads the
 * current user with options, and returns the names whose stored hash no longer matches. Done
 * writes back that user's last-access time and options. Adding, deleting and updating first verify
 * hashes by reading the store's usr.rec file as XML; on any mismatch they mark the store broken
 * with setBreak and refuse the change. Every lookup scans all records and compares names ignoring
 * case.
 */
using kbr.Logs;
using kbr.Sign;
using kbr.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using uarm.Cfg;
using uarm.Common.Tools;
using uarm.Stg;

namespace uarm.Usr
{
	public class uarmUsr
	{
		/// <summary>
		/// Имя текущего пользователя
		/// </summary>
		public static string UserName
		{
			get { return System.Environment.UserName; }
		}

		private static UserInfo uiCurrent = null;

		/// <summary>
		/// Null until Init runs, and also when the current login has no record.
		/// </summary>
		public static UserInfo Current { get { return uiCurrent; } }

		/// <summary>
		/// Текущая роль пользователя
		/// </summary>
		public static UserRole Role { get { return uiCurrent != null ? Current.Role : UserRole.Unknown; } }

		/// <summary>
		/// Опции данного пользователя
		/// </summary>
		public static UserOptions Options { get { return uiCurrent != null ? Current.Options : null; } }

		/// <summary>
		/// With bPermitEmpty true, an empty store is accepted and the integrity scan returns an
		/// empty list. A missing store always throws OevException.
		/// </summary>
		public static List<string> Init(bool bPermitEmpty)
		{
			if (UarmStg.Users == null)
				throw new OevException("Хранилище пользователей не инициализировано");

			if (!bPermitEmpty && (UarmStg.Users.count == 0))
				throw new OevException("Список пользователей не содержит ни одной записи");

			// Null when the login has no record, which leaves Role as Unknown and makes Done do
			// nothing.
			uiCurrent = SelectUser(UserName);

			// проверка целостности
			return CheckRecordsOfUsersIntegrity();
		}

		/// <summary>
		/// Re-reads the stored record instead of saving uiCurrent, so changes others made since
		/// Init are kept. Only LastAccess and the options object are taken over, and Save
		/// recalculates the hash. Any failure, including a deleted record leaving ui null, is
		/// logged as a warning, not thrown.
		/// </summary>
		public static void Done()
		{
			if (uiCurrent != null)
			{
				try
				{
					UserInfo ui = SelectUser(UserName);
					StorageAttributes attrs = UarmStg.Users.CreateAttributes();
					byte[] options = null;
					ui.LastAccess = DateTime.Now;
					ui.Options = uiCurrent.Options;
					ui.Save(ref attrs, out options);
					UarmStg.Users.update(ui.RecordID.ToString(), options, attrs);
				}
				catch (Exception ex)
				{
					string strMsg = ex.Message;
					if (ex.InnerException != null)
						strMsg += "\n " + ex.InnerException.Message + "\n" + ex.InnerException.StackTrace;
					strMsg += "\r\n" + ex.StackTrace;
					KbrLog.Print(LogMsgTypes.Warning, "Сохранение настроек пользователя", strMsg);
				}
			}
		}

		/// <summary>
		/// Reads every element named user at any depth, taking username, fullname and a base-10
		/// role; a missing role attribute gives 0. Timestamps and modifier keep the constructor's
		/// defaults.
		/// </summary>
		private static List<UserInfo> LoadXml(string filename)
		{
			List<UserInfo> users = new List<UserInfo>();
			using (FileStream stream = File.OpenRead(filename))
			{
				XmlTextReader freader = new XmlTextReader(stream);
				freader.XmlResolver = null;
				while (freader.Read())
				{
					if (freader.NodeType == XmlNodeType.Element)	// на один уровень ниже <userinfo
					{
						if (freader.LocalName == "user")
						{
							string username = freader.GetAttribute("username");
							string fullname = freader.GetAttribute("fullname");
							UserRole role = (UserRole)Convert.ToInt32(freader.GetAttribute("role"), 10);

							UserInfo ui = new UserInfo();
							ui.UserName = username;
							ui.FullName = fullname;
							ui.Role = role;
							users.Add(ui);
						}
					}
				}
			}
			return users;
		}

		/// <summary>
		/// Returns null rather than an empty array when the file has no user elements; file and
		/// parse errors propagate.
		/// </summary>
		public static UserInfo[] Import(string filename)
		{
			List<UserInfo> users = LoadXml(filename);
			if (users != null && users.Count > 0)
				return users.ToArray();
			return null;
		}

		/// <summary>
		/// Reads the store file as Record elements whose attributes mirror the stored names, with
		/// USERNAME as modifier. Missing attributes get empty text, role 0 or the minimum date, so
		/// CalcHash can still run. Any error is logged, and whatever records were read so far are
		/// returned, possibly none.
		/// </summary>
		private static List<UserInfo> LoadStorageXml(string filename)
		{
			List<UserInfo> users = new List<UserInfo>();
			try
			{
				using (FileStream stream = File.OpenRead(filename))
				{
					XmlTextReader freader = new XmlTextReader(stream);
					freader.XmlResolver = null;
					while (freader.Read())
					{
						if (freader.NodeType == XmlNodeType.Element)
						{
							if (freader.LocalName == "Record")
							{
								UserInfo ui = new UserInfo();
								ui.UserName = freader.GetAttribute("NICKNAME") ?? "";
								ui.FullName = freader.GetAttribute("FULLNAME") ?? "";
								ui.Role = (UserRole)Convert.ToInt32(freader.GetAttribute("ROLE") ?? "0", 10);
								ui.LastChange = DateTime.ParseExact(freader.GetAttribute("LASTCHANGE") ?? "00010101:000000", UserInfo.strTimeStampFormat, null);
								ui.LastAccess = DateTime.ParseExact(freader.GetAttribute("LASTACCESS") ?? "00010101:000000", UserInfo.strTimeStampFormat, null);
								ui.Modificator = freader.GetAttribute("USERNAME") ?? "";
								ui.Hash = freader.GetAttribute("HASH") ?? "";
								users.Add(ui);
							}
                        }
					}
				}
			}
            catch (Exception ex)
            {
                KbrLog.Print(LogMsgTypes.Error, "Проверка целостности УЗП", ex.Message);
            }

            return users;
		}

		/// <summary>
		/// Проверка, указано ли в аргументе имя текущего пользователя
		/// </summary>
		/// <param name="username">имя пользователя для проверки</param>
		/// <returns>true, если аргумент указывает на текущего пользователя</returns>
		public static bool IsCurrent(string username)
		{
			// Ignores case, so Operator1 and OPERATOR1 both match; a null argument throws.
			return username.ToUpper() == UserName.ToUpper();
		}

		/// <summary>
		/// Добавление нового пользователя
		/// </summary>
		/// <returns>0 - нарушение целостности, 1 - пользователь добавлен, 2 - пользователь уже есть, 3 - пустое имя</returns>
		public static int AddUser(UserInfo ui, bool checkIntergtity = true)
		{
			// With checkIntergtity false, both the hash check and the empty-name rejection are
			// skipped.
			if (checkIntergtity)
			{
				// проверка целостности
				if (!CheckStorageOfUsersIntergrity())
				{
					KbrLog.Print(LogMsgTypes.Error, "Добавление УЗП", "Нарушение целостности списка зарегистрированных пользователей");

					// Выставляем признак "не годен" по пользователям!!
					UarmStg.Users.setBreak();
					return 0;
				}

				// A name of only spaces counts as empty and returns 3.
				if (string.IsNullOrEmpty(ui.UserName.Trim()))
					return 3;
			}

			// The duplicate test ignores case, so adding OPERATOR1 when operator1 exists returns 2
			// and writes nothing.
			UserInfo uiStored = SelectUser(ui.UserName);
			if (uiStored == null)
			{
				StorageAttributes attrs = UarmStg.Users.CreateAttributes();
				// LastChange and Modificator are set before Save computes the hash; LastAccess
				// keeps the caller's value.
				ui.LastChange = DateTime.Now;
				ui.Modificator = UserName;
				MemoryStream options;
				ui.Save(ref attrs, out options);
				UarmStg.Users.insert(options, attrs);
				return 1;
			}
			return 2;
		}

		/// <summary>
		/// Удаление пользователя
		/// </summary>
		/// <param name="strUserName">имя пользователя</param>
		public static bool DelUser(string strUserName)
		{
			if (!CheckStorageOfUsersIntergrity())
			{
				KbrLog.Print(LogMsgTypes.Error, "Удаление УЗП", "Нарушение целостности списка зарегистрированных пользователей");

				// Выставляем признак "не годен" по пользователям!!
				UarmStg.Users.setBreak();
				return false;
			}

			// Returns true both when a record was deleted and when no user had that name; only a
			// failed hash check returns false.
			UserInfo ui = SelectUser(strUserName);
			if (ui != null)
				UarmStg.Users.delete(ui.RecordID.ToString());

			return true;
		}

		public static bool UpdUser(UserInfo ui)
		{
			if (!CheckStorageOfUsersIntergrity())
			{
				KbrLog.Print(LogMsgTypes.Error, "Изменение УЗП", "Нарушение целостности списка зарегистрированных пользователей");

				// Выставляем признак "не годен" по пользователям!!
				UarmStg.Users.setBreak();
				return false;
			}

			// Loaded without options because only attributes are rewritten below; the options
			// bytes from Save are discarded, and the stored options stay unchanged.
			UserInfo uiStored = SelectUser(ui.UserName, false);	// определяем, какую запись обновлять
			if (uiStored != null)
			{
				// Only full name and role come from the caller; user name and last access stay as
				// stored.
				uiStored.FullName = ui.FullName;
				uiStored.Role = ui.Role;
				uiStored.LastChange = DateTime.Now;
				uiStored.Modificator = UserName;

				StorageAttributes attrs = UarmStg.Users.CreateAttributes();
				byte[] options = null;
				uiStored.Save(ref attrs, out options);
				UarmStg.Users.updateAttributes(uiStored.RecordID.ToString(), attrs);
			}
			return true;
		}

		/// <summary>
		/// запись пользователя, через оболочку
		/// </summary>
		/// <param name="strUserName">имя пользователя</param>
		public static UserInfo GetUser(string strUserName)
		{
			return SelectUser(strUserName, true);
		}

		/// <summary>
		/// запись пользователя, через оболочку 
		/// </summary>
		/// <param name="strUserName">имя пользователя</param>
		/// <param name="withOptions">разрешение на получение опций пользователя</param>
		public static UserInfo GetUser(string strUserName, bool withOptions)
		{
			return SelectUser(strUserName, withOptions);
		}

		/// <summary>
		/// Получение списка пользователей
		/// </summary>
		public static UserInfo[] GetUsers()
		{
			return GetUsers(true);
		}

		/// <summary>
		/// Получение списка пользователй
		/// </summary>
		/// <param name="withOptionsFlag">разрешение на получение опций пользователй</param>
		public static UserInfo[] GetUsers(bool withOptionsFlag)
		{
			return SelectUsers(withOptionsFlag);
		}

		/// <summary>
		/// Получение списка пользователей
		/// </summary>
		private static UserInfo[] SelectUsers(bool withOptionsFlag)
		{
			// Reads each record once, with options only when asked. Returns null, not an empty
			// array, when find yields no IDs.
			string[] l_recIDs = UarmStg.Users.find(null);

			if (l_recIDs != null && l_recIDs.Length > 0)
			{
				List<UserInfo> l_Users = new List<UserInfo>(l_recIDs.Length);
				foreach (string s_recID in l_recIDs)
				{
					StorageAttributes attrs = null;
					byte[] barOptions = null;

					if (withOptionsFlag)
						UarmStg.Users.select(s_recID, out barOptions, out attrs);
					else
						UarmStg.Users.selectAttributes(s_recID, out attrs);

					UserInfo ui = UserInfo.Load(attrs, barOptions);

					l_Users.Add(ui);
				}
				return l_Users.ToArray();
			}
			return null;
		}

		/// <summary>
		/// Поиск пользователя с получением опций
		/// </summary>
		private static UserInfo SelectUser(string strUserName)
		{
			return SelectUser(strUserName, true);
		}

		/// <summary>
		/// Поиск пользователя
		/// </summary>
		/// <param name="withOptionsFlag">разрешение на получение опций пользователя</param>
		private static UserInfo SelectUser(string strUserName, bool withOptionsFlag)
		{
			// Reads attributes record by record until a nickname matches ignoring case. The first
			// match wins, and that record is read again in full only when options are wanted.
			string[] l_recIDs = UarmStg.Users.find(null);

			if (l_recIDs != null && l_recIDs.Length > 0)
			{
				foreach (string s_recID in l_recIDs)
				{
					StorageAttributes attrs = null;

					UarmStg.Users.selectAttributes(s_recID, out attrs);

					if (attrs["NICKNAME"].ToUpper() == strUserName.ToUpper())
					{
						byte[] barOptions = null;
						if (withOptionsFlag)
							UarmStg.Users.select(s_recID, out barOptions, out attrs);

						UserInfo ui = UserInfo.Load(attrs, barOptions);

						return ui;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Производит проверку целостности всех записей УЗП
		/// </summary>
		/// <returns>Возвращает список пользователй с нарушением целостности</returns>
		public static List<string> CheckRecordsOfUsersIntegrity()
		{
			// Unlike CheckStorageOfUsersIntergrity, this checks the attributes as the store
			// returns them and names each failing user in upper case, rather than giving one yes
			// or no.
			List<string> usersWithBreaks = new List<string>();

			string[] l_recIDs = UarmStg.Users.find(null);

			StorageAttributes attrs;

			if (l_recIDs != null && l_recIDs.Length > 0)
			{
				foreach (string s_recID in l_recIDs)
				{
					UarmStg.Users.selectAttributes(s_recID, out attrs);

					if (!UserInfo.checkHash(attrs))
						usersWithBreaks.Add(attrs["NICKNAME"].ToUpper());
				}
			}

			return usersWithBreaks;
		}

		/// <summary>
		/// Производит проверку целостности всех записей УЗП
		/// </summary>
		/// <returns>true, если целостность записей не нарушена</returns>
		private static bool CheckStorageOfUsersIntergrity()
		{
			bool isIntegrity = true;

			// Reads usr.rec under the common user-storage directory directly as XML, not through
			// UarmStg.Users.
			string strfile = Path.Combine(UarmCfg.Directories.Common.UsrStg, "usr", "usr.rec");

			List<UserInfo> records = LoadStorageXml(strfile);
			// An empty list, from an empty, missing or unreadable file, counts as a broken store.
			if (records.Count == 0)
				return false;

			// Every record is checked even after a mismatch, and any single mismatch makes the
			// result false.
			foreach (UserInfo ui in records)
			{
				byte[] hash = Convert.FromBase64String(ui.Hash);
				byte[] calculatedHash = UserInfo.CalcHash(ui);
				if (!Comparator.CompareHash(calculatedHash, hash))
					isIntegrity = false;
			}

			return isIntegrity;
		}

		/// <summary>
		/// Проверка, есть ли указанный пользователь в списке пользователей
		/// </summary>
		public static bool IsUserPresent(string strUser)
		{
			// Compares against the names from UserTools.GetUsers, not the user store, ignoring
			// case.
			List<string> ul = kbr.Tools.UserTools.UserTools.GetUsers();
			foreach (string su in ul)
				if (string.Compare(strUser, su, true) == 0)
					return true;

			return false;
		}
	}
}

/*
 * Converts one user record between its in-memory form and the store's attributes plus an options
 * byte blob, and computes the hash that guards it. Load and checkHash read NICKNAME, FULLNAME,
 * ROLE, LASTACCESS, LASTCHANGE and the record's UserName as modifier. Save writes the same values,
 * then a Base64 HASH from CalcHash, so checkHash reports any of them changed without a new hash.
 */
using kbr.Logs;
using kbr.Sign;
using kbr.Tools;
using System;
using System.IO;
using uarm.Cfg;
using uarm.Common.Tools;
using uarm.Stg;

namespace uarm.Usr
{
    public class UserInfo
	{
		private UserOptions uoOptions = null;

		/// <summary>
		/// Timestamps keep only whole seconds, so milliseconds are lost on save; hashing the
		/// formatted text keeps the hash equal after a round trip through the store.
		/// </summary>
		public const string strTimeStampFormat = "yyyyMMdd:HHmmss";

		public int RecordID { get; private set; }
		public string Hash { get; set; }

		public UserInfo()
		{
			UserName = "";
			FullName = "";
			Role = UserRole.Unknown;
			LastChange = LastAccess = DateTime.MinValue;
			Modificator = "";
		}

		/// <summary>
		/// The stored HASH is not read here, and a malformed ROLE or timestamp throws from Convert
		/// or ParseExact.
		/// </summary>
		public static UserInfo Load(StorageAttributes attrs, byte[] options)
		{
			UserInfo ui = new UserInfo();
			ui.RecordID = attrs.RecID;
			ui.UserName = attrs["NICKNAME"];
			ui.FullName = attrs["FULLNAME"];
			ui.Role = (UserRole)Convert.ToInt32(attrs["ROLE"]);
			ui.LastAccess = DateTime.ParseExact(attrs["LASTACCESS"], strTimeStampFormat, null);
			ui.LastChange = DateTime.ParseExact(attrs["LASTCHANGE"], strTimeStampFormat, null);
			ui.Modificator = attrs.UserName;

			if (options != null)
			{
				// An ApplicationException is only logged, and the partly loaded options are kept;
				// any other exception swaps in fresh default options.
				try
				{
					ui.Options = new UserOptions();
					MemoryStream memOpts = new MemoryStream(options);
					ui.Options.Load(memOpts);
				}
				catch (ApplicationException ex)
				{
					KbrLog.Print(LogMsgTypes.Warning, "Загрузка опций пользователя", "Ошибка чтения опций пользователя " + ui.UserName + ": " + ex.Message);
				}
				catch (Exception)
				{
					ui.Options = new UserOptions();
				}
			}

			return ui;
		}

		public void Save(ref StorageAttributes attrs, out byte[] options)
		{
			options = null;
			MemoryStream bufMem;

			Save(ref attrs, out bufMem);
			options = bufMem.ToArray();
		}

		public void Save(ref StorageAttributes attrs, out MemoryStream options)
		{
			options = null;

			attrs["NICKNAME"] = UserName;
			attrs["FULLNAME"] = FullName;
			attrs["ROLE"] = ((int)Role).ToString();
			attrs["LASTACCESS"] = LastAccess.ToString(strTimeStampFormat);
			attrs["LASTCHANGE"] = LastChange.ToString(strTimeStampFormat);
			attrs.UserName = Modificator;
			// Computed only after all fields above are set, since it covers exactly them; RecordID
			// and options are not hashed.
			byte[] hash = CalcHash(this);
			attrs["HASH"] = Convert.ToBase64String(hash);

			if (Options != null)
			{
				MemoryStream memOpts = new MemoryStream();
				Options.Save(memOpts);
				memOpts.Seek(0, SeekOrigin.Begin);
				options = memOpts;
			}
		}

		/// <summary>
		/// Upper-cases the three strings so that a change of letter case alone keeps the same hash,
		/// and joins all six values with NUL separators; for example, user operator1 with role 2
		/// gives OPERATOR1, NUL, full name, NUL, 2 and so on. The UTF-8 text then goes to
		/// HashProxy.HashMem.
		/// </summary>
		public static byte[] CalcHash(UserInfo ui)
		{
			MemoryStream bufMem = new MemoryStream();
			using (var writer = new StreamWriter(bufMem))
			{
				string strValue = string.Format("{0}\0{1}\0{2}\0{3}\0{4}\0{5}",
					ui.UserName.ToUpper(),
					ui.FullName.ToUpper(),
					(int)ui.Role,
					ui.LastChange.ToString(strTimeStampFormat),
					ui.LastAccess.ToString(strTimeStampFormat),
					ui.Modificator.ToUpper());
				writer.Write(strValue);
			}
			// Disposing the writer flushed the text and closed the stream, which ToArray still
			// allows.
			return HashProxy.HashMem(bufMem.ToArray());
		}

		/// <summary>
		/// A HASH that is not valid Base64 throws FormatException instead of returning false.
		/// </summary>
		public static bool checkHash(StorageAttributes attrs)
		{
			UserInfo ui = new UserInfo();
			ui.RecordID = attrs.RecID;
			ui.UserName = attrs["NICKNAME"];
			ui.FullName = attrs["FULLNAME"];
			ui.Role = (UserRole)Convert.ToInt32(attrs["ROLE"]);
			ui.LastAccess = DateTime.ParseExact(attrs["LASTACCESS"], strTimeStampFormat, null);
			ui.LastChange = DateTime.ParseExact(attrs["LASTCHANGE"], strTimeStampFormat, null);
			ui.Modificator = attrs.UserName;
			byte[] hash = Convert.FromBase64String(attrs["HASH"]);

			byte[] calculatedHash = CalcHash(ui);

			return Comparator.CompareHash(calculatedHash, hash);
		}

		public string UserName { get; set; }
		public string FullName { get; set; }
		public UserRole Role { get; set; }
		public DateTime LastChange { get; set; }
		public DateTime LastAccess { get; set; }
		public string Modificator { get; set; }
		public UserOptions Options
		{
			get
			{
				if (uoOptions == null)
					uoOptions = new UserOptions();
				return uoOptions;
			}
			set { uoOptions = value; }
		}

	}

}

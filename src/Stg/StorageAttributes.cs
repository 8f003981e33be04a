using System.Collections.Generic;

namespace uarm.Stg
{
	/// <summary>
	/// Именованные значения одной записи хранилища
	/// </summary>
	public class StorageAttributes
	{
		internal readonly Dictionary<string, string> values = new Dictionary<string, string>();

		/// <summary>
		/// Значение по имени; null, если его нет
		/// </summary>
		public string this[string name]
		{
			get { return values.GetValueOrDefault(name); }
			set { values[name] = value; }
		}

		/// <summary>
		/// Номер записи, выданный хранилищем
		/// </summary>
		public int RecID { get; internal set; }

		/// <summary>
		/// Кто последним изменил запись
		/// </summary>
		public string UserName { get; set; }
	}
}

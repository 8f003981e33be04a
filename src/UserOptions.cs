/*
 * The user's settings, name to value, carried in the options blob of the user's record. Save
 * writes the number of pairs, then each name and value; Load reads them back into this object and
 * throws ApplicationException for a blob not in that form, keeping the pairs read before. Both
 * leave the stream open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace uarm.Usr
{
	public class UserOptions
	{
		private readonly Dictionary<string, string> values = new Dictionary<string, string>();

		/// <summary>
		/// Значение опции; null, если опции нет
		/// </summary>
		public string this[string name]
		{
			get { return values.GetValueOrDefault(name); }
			set
			{
				if (value == null)
					values.Remove(name);
				else
					values[name] = value;
			}
		}

		public void Save(Stream stream)
		{
			using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true))
			{
				writer.Write(values.Count);
				foreach (KeyValuePair<string, string> pair in values)
				{
					writer.Write(pair.Key);
					writer.Write(pair.Value);
				}
			}
		}

		public void Load(Stream stream)
		{
			try
			{
				using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true))
				{
					int count = reader.ReadInt32();
					for (int i = 0; i < count; i++)
					{
						string name = reader.ReadString();
						values[name] = reader.ReadString();
					}
				}
			}
			catch (Exception ex)
			{
				throw new ApplicationException("Неверный формат опций: " + ex.Message, ex);
			}
		}
	}
}

/*
 * A store of records kept in one XML file, <folder>/<name>/<name>.rec: a root element holding a
 * Record element per record, whose XML attributes are the record's values as set plus RecID and
 * USERNAME, and whose text is the options blob in Base64. Every call reads the file afresh and
 * every change writes it whole, so a change made to the file outside is seen at once. No file
 * means no records; the folder is made on the first write. An unknown ID throws OevException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using uarm.Common.Tools;

namespace uarm.Stg
{
	public class Storage
	{
		private readonly string strName;
		private readonly string strFile;

		public Storage(string strFolder, string name)
		{
			strName = name;
			strFile = Path.Combine(strFolder, name, name + ".rec");
		}

		/// <summary>
		/// Число записей
		/// </summary>
		public int count
		{
			get { return read().Root.Elements("Record").Count(); }
		}

		public StorageAttributes CreateAttributes()
		{
			return new StorageAttributes();
		}

		/// <summary>
		/// Номера записей, содержащих все пары фильтра; все номера, если фильтр null
		/// </summary>
		public string[] find(StorageAttributes filter)
		{
			return read().Root.Elements("Record").Select(attributes)
				.Where(attrs => filter == null || filter.values.All(pair => attrs[pair.Key] == pair.Value))
				.Select(attrs => attrs.RecID.ToString()).ToArray();
		}

		public void select(string id, out byte[] options, out StorageAttributes attrs)
		{
			XElement rec = record(read(), id);
			attrs = attributes(rec);
			options = Convert.FromBase64String(rec.Value);
		}

		public void selectAttributes(string id, out StorageAttributes attrs)
		{
			attrs = attributes(record(read(), id));
		}

		/// <summary>
		/// Добавляет запись под следующим свободным номером и возвращает его
		/// </summary>
		public string insert(Stream options, StorageAttributes attrs)
		{
			XDocument doc = read();
			int id = doc.Root.Elements("Record").Select(rec => (int)rec.Attribute("RecID")).DefaultIfEmpty().Max() + 1;
			MemoryStream memOpts = new MemoryStream();
			options.CopyTo(memOpts);
			XElement recNew = new XElement("Record", new XAttribute("RecID", id), Convert.ToBase64String(memOpts.ToArray()));
			fill(recNew, attrs);
			doc.Root.Add(recNew);
			write(doc);
			return id.ToString();
		}

		public void update(string id, byte[] options, StorageAttributes attrs)
		{
			XDocument doc = read();
			XElement rec = record(doc, id);
			fill(rec, attrs);
			rec.Value = Convert.ToBase64String(options);
			write(doc);
		}

		/// <summary>
		/// Заменяет значения записи, опции остаются
		/// </summary>
		public void updateAttributes(string id, StorageAttributes attrs)
		{
			XDocument doc = read();
			fill(record(doc, id), attrs);
			write(doc);
		}

		public void delete(string id)
		{
			XDocument doc = read();
			record(doc, id).Remove();
			write(doc);
		}

		/// <summary>
		/// Выставляет признак "не годен", который хранится в файле
		/// </summary>
		public void setBreak()
		{
			XDocument doc = read();
			doc.Root.SetAttributeValue("Break", "1");
			write(doc);
		}

		private XDocument read()
		{
			if (!File.Exists(strFile))
				return new XDocument(new XElement("Records"));
			return XDocument.Load(strFile);
		}

		private void write(XDocument doc)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(strFile));
			doc.Save(strFile);
		}

		private XElement record(XDocument doc, string id)
		{
			XElement rec = doc.Root.Elements("Record").FirstOrDefault(r => (string)r.Attribute("RecID") == id);
			if (rec == null)
				throw new OevException("Запись " + id + " не найдена в хранилище " + strName);
			return rec;
		}

		private static StorageAttributes attributes(XElement rec)
		{
			StorageAttributes attrs = new StorageAttributes();
			attrs.RecID = (int)rec.Attribute("RecID");
			attrs.UserName = (string)rec.Attribute("USERNAME");
			foreach (XAttribute attr in rec.Attributes().Where(a => a.Name != "RecID" && a.Name != "USERNAME"))
				attrs[attr.Name.LocalName] = attr.Value;
			return attrs;
		}

		/// <summary>
		/// Переписывает XML-атрибуты записи значениями attrs, сохраняя её номер
		/// </summary>
		private static void fill(XElement rec, StorageAttributes attrs)
		{
			int id = (int)rec.Attribute("RecID");
			rec.RemoveAttributes();
			rec.SetAttributeValue("RecID", id);
			rec.SetAttributeValue("USERNAME", attrs.UserName);
			foreach (KeyValuePair<string, string> pair in attrs.values)
				rec.SetAttributeValue(pair.Key, pair.Value);
		}
	}
}

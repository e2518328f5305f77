using System.Data;
using System.IO;
using System.Linq;
using System.Xml;

namespace Prironor.Configuration
{
    /// <summary>
    /// An XML configuration file, read afresh on each call: under its root element, tables (one element per row, one child
    /// element per column) and sections of single values (one child element per key). A missing file reads as empty.
    /// </summary>
    public class CXmlConfigBase
    {
        private readonly string m_path;

        public CXmlConfigBase(string path)
        {
            m_path = path;
        }

        /// <summary>The rows of the table under the root element; null when the file or its root is missing.</summary>
        public DataRow[] XMLReadRows(string root, string table)
        {
            XmlElement rootElement = ReadRoot(root);
            if (rootElement == null) return null;

            var data = new DataTable(table);
            var rows = rootElement.ChildNodes.OfType<XmlElement>().Where(e => e.Name == table).ToList();
            foreach (XmlElement cell in rows.SelectMany(r => r.ChildNodes.OfType<XmlElement>()))
                if (!data.Columns.Contains(cell.Name)) data.Columns.Add(cell.Name);
            foreach (XmlElement row in rows)
            {
                DataRow dataRow = data.NewRow();
                foreach (XmlElement cell in row.ChildNodes.OfType<XmlElement>()) dataRow[cell.Name] = cell.InnerText;
                data.Rows.Add(dataRow);
            }
            return data.Select();
        }

        /// <summary>The value of the key in the section under the root element, or the default when it is missing.</summary>
        public string XMLReadString(string root, string section, string key, string defaultValue)
        {
            XmlElement value = ReadRoot(root)?.ChildNodes.OfType<XmlElement>().Where(e => e.Name == section)
                .SelectMany(e => e.ChildNodes.OfType<XmlElement>()).FirstOrDefault(e => e.Name == key);
            return value != null ? value.InnerText : defaultValue;
        }

        private XmlElement ReadRoot(string root)
        {
            if (!File.Exists(m_path)) return null;
            var document = new XmlDocument { XmlResolver = null };
            document.Load(m_path);
            return document.DocumentElement?.Name == root ? document.DocumentElement : null;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using TWS_Database;
using TWS_Logger;

namespace CallLogExport
{
    /// <summary>Exports closed calls to a third-party product as one template file (*.tmp) says. The template holds "Key=Value" lines
    /// ('#' starts a comment): File = the file written (relative to the template's folder), Header = the first line of a new file,
    /// Line = the line added per call, where {Name} or {Name:format} is the call history's property Name, else the exported
    /// element's (the connection's) field or property Name.</summary>
    public class CallLogExporter
    {
        private string m_file;
        private string m_header;
        private string m_line;

        public void Initialize(string templatePath)
        {
            var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in File.ReadAllLines(templatePath))
            {
                int equal = line.IndexOf('=');
                if (line.TrimStart().StartsWith("#") || equal < 0) continue;
                settings[line.Substring(0, equal).Trim()] = line.Substring(equal + 1);
            }
            if (!settings.TryGetValue("File", out m_file) || !settings.TryGetValue("Line", out m_line))
            {
                m_line = null;
                CLogger.Error("Export template {0} needs a File and a Line: nothing is exported with it", templatePath);
                return;
            }
            m_file = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(templatePath)), m_file.Trim());
            settings.TryGetValue("Header", out m_header);
        }

        public void Export(CCallHistory callHistory, object genericElement)
        {
            if (m_line == null) return;
            string line = Regex.Replace(m_line, @"\{(\w+)(?::([^}]*))?\}", m => Format(Value(m.Groups[1].Value, callHistory, genericElement), m.Groups[2].Value));
            bool isNew = !File.Exists(m_file);
            File.AppendAllText(m_file, (isNew && !string.IsNullOrEmpty(m_header) ? m_header + Environment.NewLine : "") + line + Environment.NewLine);
        }

        private static object Value(string name, params object[] sources)
        {
            foreach (object source in sources)
            {
                if (source == null) continue;
                PropertyInfo property = source.GetType().GetProperty(name);
                if (property != null) return property.GetValue(source);
                FieldInfo field = source.GetType().GetField(name);
                if (field != null) return field.GetValue(source);
            }
            return null;
        }

        private static string Format(object value, string format)
        {
            if (value is IFormattable formattable && format.Length > 0) return formattable.ToString(format, CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}

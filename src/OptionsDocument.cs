using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DieHardCollection
{
    /// <summary>One editable key of an options file, tied to the control that shows it.</summary>
    sealed class Setting
    {
        public OptionsDocument Doc;
        public string Section, Key, Label, Hint;
        public bool Quoted;
        /// <summary>The decoded value as last loaded or saved; "" when the key is absent.</summary>
        public string Original = "";
        public Func<string> Read;
        public Action<string> Write;
        public Action<string> Validate;
        public string Id { get { return Section + "." + Key; } }
    }

    /// <summary>An INI or TOML options file, edited line by line so that comments, spacing and
    /// keys the launcher does not know survive a save.</summary>
    sealed class OptionsDocument
    {
        readonly string path;
        public readonly bool Toml;
        /// <summary>The file's text as last read or saved; "" when the file is missing.</summary>
        public string Original;

        public OptionsDocument(string path, bool toml)
        {
            this.path = path; Toml = toml;
            Original = File.Exists(path) ? File.ReadAllText(path) : "";
        }

        /// <summary>
        /// "section.key" to the raw text after the first "=", trimmed. Keys before any header
        /// have the section "". The first line of a repeated key wins, as it does in Put.
        /// </summary>
        public Dictionary<string, string> Values()
        {
            var values = new Dictionary<string, string>();
            string section = "";
            foreach (string raw in Original.Split('\n'))
            {
                string key, value;
                if (Header(raw, ref section) || !Pair(raw, out key, out value)) continue;
                if (!values.ContainsKey(section + "." + key)) values[section + "." + key] = value;
            }
            return values;
        }

        /// <summary>
        /// A "[name]" line moves to that section.
        /// </summary>
        static bool Header(string raw, ref string section)
        {
            string line = raw.Trim();
            if (!line.StartsWith("[")) return false;
            int end = line.IndexOf(']');
            section = (end > 0 ? line.Substring(1, end - 1) : line.Substring(1)).Trim();
            return true;
        }

        /// <summary>
        /// Comment lines ("#", ";") and lines without "=" hold no key.
        /// </summary>
        static bool Pair(string raw, out string key, out string value)
        {
            string line = raw.Trim();
            int eq = line.IndexOf('=');
            key = value = null;
            if (line.StartsWith("#") || line.StartsWith(";") || eq < 0) return false;
            key = line.Substring(0, eq).Trim(); value = line.Substring(eq + 1).Trim();
            return true;
        }

        /// <summary>
        /// Returns the text with the key's line replaced by "key = value", or removed when value is
        /// null. A new key goes after the last line of its section (a section-less one before the
        /// first header); a new section goes at the end. Every other line stays as it was.
        /// </summary>
        public static string Put(string text, string section, string key, string value)
        {
            string newline = text.Contains("\r\n") ? "\r\n" : "\n", cr = newline == "\r\n" ? "\r" : "";
            var lines = new List<string>(text.Split('\n'));
            string current = "";
            int found = -1, last = -1;
            bool inSection = section == "", sectionSeen = section == "";
            for (int i = 0; i < lines.Count; i++)
            {
                string k, v;
                if (Header(lines[i], ref current))
                {
                    inSection = current == section;
                    if (inSection) { sectionSeen = true; last = i; }
                    continue;
                }
                if (!inSection) continue;
                if (lines[i].Trim() != "") last = i;
                if (found < 0 && Pair(lines[i], out k, out v) && k == key) found = i;
            }
            if (found >= 0)
            {
                if (value == null) lines.RemoveAt(found);
                else lines[found] = key + " = " + value + (lines[found].EndsWith("\r") ? "\r" : "");
                return string.Join("\n", lines);
            }
            if (value == null) return text;
            if (sectionSeen)
            {
                lines.Insert(last + 1, key + " = " + value + cr);
                return string.Join("\n", lines);
            }
            string head = text == "" || text.EndsWith("\n") ? text : text + newline;
            return head + (head == "" ? "" : newline) + "[" + section + "]" + newline + key + " = " + value + newline;
        }

        /// <summary>
        /// Writes UTF-8 without a byte-order mark, creating the folder when it is missing, and
        /// makes the text the new Original.
        /// </summary>
        public void Save(string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text, new UTF8Encoding(false));
            Original = text;
        }
    }
}

// Stand-in for RAGE Plugin Hook's InitializationFile: reads an INI file of [sections],
// key=value lines and ';' comments; a missing or unreadable key gives the caller's default.
using System;
using System.Collections.Generic;
using System.IO;

namespace Rage
{
    public class InitializationFile
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public InitializationFile(string path)
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith(";") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    values[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public string ReadString(string section, string key, string defaultValue) =>
            values.TryGetValue(section + "\n" + key, out string value) ? value : defaultValue;

        public int ReadInt32(string section, string key, int defaultValue) =>
            int.TryParse(ReadString(section, key, null), out int value) ? value : defaultValue;

        public bool ReadBoolean(string section, string key, bool defaultValue) =>
            bool.TryParse(ReadString(section, key, null), out bool value) ? value : defaultValue;
    }
}

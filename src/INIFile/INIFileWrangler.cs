using System;
using System.Collections.Generic;
using System.IO;

namespace GarlaTix.INIFile
{
    /// <summary>
    /// Reads settings from an INI file: "[Section]" headers followed by "Key=Value" lines. Section
    /// and key names ignore case; lines starting with ';' or '#' are comments.
    /// </summary>
    public sealed class INIFileWrangler : IDisposable
    {
        private readonly Dictionary<string, Dictionary<string, string>> sections =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Loads the file at once. A missing file, when allowed, reads as an empty file.
        /// </summary>
        /// <param name="path">The INI file to read</param>
        /// <param name="allowMissing">True to treat a missing file as empty instead of throwing</param>
        public INIFileWrangler(string path, bool allowMissing)
        {
            if (!File.Exists(path))
            {
                if (allowMissing) return;
                throw new FileNotFoundException("INI file not found", path);
            }
            Dictionary<string, string> current = null;
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#') continue;
                if (line[0] == '[' && line.EndsWith("]"))
                {
                    string name = line.Substring(1, line.Length - 2).Trim();
                    if (!sections.TryGetValue(name, out current))
                    {
                        current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        sections.Add(name, current);
                    }
                    continue;
                }
                int equals = line.IndexOf('=');
                if (current != null && equals > 0)
                {
                    current[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Returns the value of the key, or null when the section or key is absent.
        /// </summary>
        /// <param name="section">Section name, without brackets</param>
        /// <param name="key">Key name</param>
        /// <param name="throwIfMissing">True to throw KeyNotFoundException instead of returning null</param>
        public string ReadSetting(string section, string key, bool throwIfMissing)
        {
            Dictionary<string, string> keys;
            string value;
            if (sections.TryGetValue(section, out keys) && keys.TryGetValue(key, out value))
            {
                return value;
            }
            if (throwIfMissing) throw new KeyNotFoundException($"[{section}] {key} not found");
            return null;
        }

        public void Dispose()
        {
            sections.Clear();
        }
    }
}

/*
 * Holds key-value strings in memory. Load replaces them with the file's lines, the Get overloads
 * parse them back with a fallback default, the Set overloads store them as text, and Save writes
 * all of them out. DefaultDirectory must be set before Load or Save, because the file path
 * combines it with DefaultFilename.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace PWLib.Config
{
    /// <summary>
    /// Settings kept as key=value lines in a file, numbers in the invariant culture.
    /// </summary>
    public class Configuration
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public Configuration(string filename)
        {
            DefaultFilename = filename;
        }

        public string DefaultDirectory { get; set; }

        public string DefaultFilename { get; set; }

        public IEnumerable<string> Keys { get { return _values.Keys; } }

        private string FilePath { get { return Path.Combine(DefaultDirectory, DefaultFilename); } }

        /// <summary>
        /// Reads the file. A missing file leaves the configuration empty.
        /// </summary>
        public void Load()
        {
            // Clearing first means a reload drops keys that are no longer in the file, and values
            // that were Set but not Saved are lost.
            _values.Clear();
            if (!File.Exists(FilePath))
            {
                return;
            }
            foreach (string line in File.ReadAllLines(FilePath))
            {
                // Lines split at the first '=', so "a=b=c" gives key "a" and value "b=c". A line
                // with no '=' or starting with one is skipped, and a repeated key keeps its last
                // value.
                int separator = line.IndexOf('=');
                if (separator > 0)
                {
                    _values[line.Substring(0, separator)] = line.Substring(separator + 1);
                }
            }
        }

        /// <summary>
        /// Writes every key to the file, creating its folder if needed.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(DefaultDirectory);
            var lines = new List<string>();
            foreach (var pair in _values)
            {
                lines.Add(pair.Key + "=" + pair.Value);
            }
            File.WriteAllLines(FilePath, lines);
        }

        public string Get(string key, string defaultValue)
        {
            string value;
            return _values.TryGetValue(key, out value) ? value : defaultValue;
        }

        public bool Get(string key, bool defaultValue)
        {
            bool value;
            // A missing key yields "", which fails to parse and gives the default; bool.TryParse
            // ignores case, so it reads the "True" and "False" that Set writes.
            return bool.TryParse(Get(key, ""), out value) ? value : defaultValue;
        }

        public int GetInt(string key, int defaultValue)
        {
            int value;
            return int.TryParse(Get(key, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public double GetDouble(string key, double defaultValue)
        {
            double value;
            return double.TryParse(Get(key, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public void Set(string key, string value)
        {
            _values[key] = value;
        }

        public void Set(string key, bool value)
        {
            Set(key, value.ToString());
        }

        public void Set(string key, int value)
        {
            Set(key, value.ToString(CultureInfo.InvariantCulture));
        }

        public void Set(string key, double value)
        {
            // The round-trip format lets GetDouble read back exactly the same value.
            Set(key, StringUtil.FormatDoubleStrict(value));
        }
    }
}

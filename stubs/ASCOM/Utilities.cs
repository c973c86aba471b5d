// Stands in for the ASCOM Platform's utilities: a trace logger that appends to a file and a
// driver profile held in memory.
using System;
using System.Collections.Generic;
using System.IO;

namespace ASCOM.Utilities
{
    public class TraceLogger : IDisposable
    {
        private readonly string _logFileName;
        private readonly string _logFileType;
        private StreamWriter _writer;

        public TraceLogger(string logFileName, string logFileType)
        {
            _logFileName = logFileName;
            _logFileType = logFileType;
        }

        public bool Enabled { get; set; }

        public void LogMessage(string identifier, string message, params object[] args)
        {
            if (!Enabled)
            {
                return;
            }
            if (_writer == null)
            {
                string path = _logFileName;
                if (path == "")
                {
                    string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ASCOM", "Logs " + DateTime.Now.ToString("yyyy-MM-dd"));
                    Directory.CreateDirectory(folder);
                    path = Path.Combine(folder, "ASCOM." + _logFileType + "." + DateTime.Now.ToString("HHmm.ssfff") + ".txt");
                }
                _writer = new StreamWriter(path, true) { AutoFlush = true };
            }
            _writer.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + identifier + " " + (args.Length > 0 ? string.Format(message, args) : message));
        }

        public void Dispose()
        {
            _writer?.Dispose();
            _writer = null;
        }
    }

    public class Profile : IDisposable
    {
        /// <summary>
        /// Values live in a static dictionary for the life of the process and are lost at exit,
        /// whereas the Platform's Profile keeps them in the registry. Unregister here drops only
        /// the registration entry, not the values written under the driver id.
        /// </summary>
        private static readonly Dictionary<string, string> Store = new Dictionary<string, string>();

        public string DeviceType { get; set; }

        private string KeyOf(string driverId, string name, string subKey)
        {
            return DeviceType + "\\" + driverId + "\\" + subKey + "\\" + name;
        }

        public void Register(string driverId, string descriptiveName)
        {
            Store[KeyOf(driverId, "", "")] = descriptiveName;
        }

        public void Unregister(string driverId)
        {
            Store.Remove(KeyOf(driverId, "", ""));
        }

        public string GetValue(string driverId, string name, string subKey, string defaultValue)
        {
            string value;
            return Store.TryGetValue(KeyOf(driverId, name, subKey), out value) ? value : defaultValue;
        }

        public void WriteValue(string driverId, string name, string value)
        {
            Store[KeyOf(driverId, name, "")] = value;
        }

        public void Dispose()
        {
        }
    }
}

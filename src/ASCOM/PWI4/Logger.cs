using System;
using System.IO;
using System.Linq;
using PWLib.Maths;

namespace ASCOM.PWI4
{
    /// <summary>
    /// A simple logging class
    /// </summary>
    class Logger : IDisposable
    {
        /// <summary>
        /// Off by default, so when the file cannot be created, log lines are lost.
        /// </summary>
        public bool EnableConsoleLogging = false;

        private FileStream _fileStream = null;
        private StreamWriter _fileWriter = null;
        private object _locker = new object();

        /// <summary>
        /// Constructor. Parameters:
        /// </summary>
        public Logger(string filenameBase)
        {
            // Starts at Error until the owner sets a level. Rotator raises it to Info right after
            // construction.
            LoggerLevel = LoggerLevel.Error;
            CreateLogFile(filenameBase);
        }

        /// <summary>
        /// Gets the full path name of the current log file.
        /// </summary>
        public string LogFilePath
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets or sets the log filtering level.
        /// </summary>
        public LoggerLevel LoggerLevel
        {
            get;
            set;
        }

        public void Error(string message, params object [] args)
        {
            // A message is written when the current level is less than or equal to the message's
            // level. For example, at Info (20), Info, Warning and Error are written and Debug (10)
            // is dropped.
            if (LoggerLevel > LoggerLevel.Error)
            {
                return;
            }

            WriteLine(message, args);
        }

        public void Warning(string message, params object[] args)
        {
            if (LoggerLevel > LoggerLevel.Warning)
            {
                return;
            }

            WriteLine(message, args);
        }

        public void Info(string message, params object[] args)
        {
            if (LoggerLevel > LoggerLevel.Info)
            {
                return;
            }

            WriteLine(message, args);
        }

        /// <summary>
        /// Writes debug log line.
        /// </summary>
        /// <returns>
        /// The position in the file (FileStream.Position) following the writing of this string.
        /// Or, -1 if the position could not be determined.
        /// </returns>
        /// <param name="message"></param>
        /// <param name="args"></param>
        public long Debug(string message, params object[] args)
        {
            if (LoggerLevel > LoggerLevel.Debug)
            {
                // Returns -1 when filtered. CallLogger treats a negative position as "nothing
                // recorded" and never inserts text there.
                return -1;
            }

            return WriteLine(message, args);
        }

        public void Trace(string message, params object[] args)
        {
            if (LoggerLevel > LoggerLevel.Trace)
            {
                return;
            }

            WriteLine(message, args);
        }

        /// <summary>
        /// Inserts the given text into a previously logged location in the log file.
        /// The insertion will overwrite the characters at the specified location, and then the file will be closed.
        /// It is extremely helpful if you pad the length of the place holder text so that your inserted text does not
        /// overwrite important log information.
        /// 
        /// The caller is responsible for noting the current position in the file using the FileStream.Position property following
        /// a log message, and before logging the log message that you wish to have text inserted into. The intent is to allow
        /// an asynchronous activity to later notify the logging service of information that is retrospectively known to be useful
        /// in the log.
        /// </summary>
        /// <param name="text"></param>
        /// <param name="filePosition"></param>
        /// FileStream.Position property
        public void InsertText(string text, long filePosition)
        {
            // The position must come from an earlier Debug return value. Text longer than the
            // placeholder spaces overwrites the start of the following line. AutoFlush pushes the
            // text to the stream before the seek back to the end, so later lines are appended, not
            // overwritten. The lock keeps WriteLine from writing between the two seeks.
            lock (_locker)
            {
                _fileStream.Seek(filePosition, SeekOrigin.Begin);
                _fileWriter.Write(text);
                _fileStream.Seek(0, SeekOrigin.End);
            }
        }

        /// <summary>
        /// Writes log line to both debugger console and to our log file.
        /// </summary>
        /// <returns>
        /// The position in the file (FileStream.Position) following the writing of this string.
        /// Or, -1 if the position could not be determined.
        /// </returns>
        /// <param name="message"></param>
        /// <param name="args"></param>
        private long WriteLine(string message, params object[] args)
        {
            lock (_locker)
            {
                long positionAfterString = -1;
                try
                {
                    // Local time to the millisecond.
                    string logLine = DateTime.Now
                        .ToString("yyyy-MM-dd HH:mm:ss.fff") + " LT: ";
                    // Formatting happens only when args are given, so a message that contains
                    // braces and has no args, such as exception text, is written as it is.
                    if (args.Length > 0)
                    {
                        message = String.Format(message, args);
                    }
                    logLine += message;

                    if (EnableConsoleLogging)
                    {
                        System.Console.WriteLine(logLine);
                    }

                    if (_fileWriter != null)
                    {
                        // The marker is stripped. The position is read after the message text but
                        // before the placeholder, so inserted text lands on the same line right
                        // after the message.
                        if (logLine.EndsWith(Constants.LoggerRecord_RecordPositionAfterWriting))
                        {
                            _fileWriter.Write(logLine.Substring(0, logLine.Length - Constants.LoggerRecord_RecordPositionAfterWriting.Length));
                            // Because of AutoFlush the written text is already in the stream, so
                            // Position includes it.
                            positionAfterString = _fileStream.Position;

                            // Write placeholder spaces. These will be replaced later.
                            _fileWriter.WriteLine("                                                                    ");
                        }
                        else
                        {
                            _fileWriter.WriteLine(logLine);
                        }
                    }
                }
                catch (Exception)
                {
                }

                return positionAfterString;
            }
        }

        private void CreateLogFile(string filenameBase)
        {
            // Every failure below only prints to the console and leaves the writer null. The
            // constructor never throws, and later log lines skip the file.
            string myDocumentsFolder = Environment.GetFolderPath(
                Environment.SpecialFolder.Personal);
            string baseFolder = Path.Combine(
                new string[] { myDocumentsFolder, "ZenbeTro Instruments", "PWI4", "Logs", "ASCOM Logs" });

            if (! Directory.Exists(baseFolder))
            {
                try
                {
                    Directory.CreateDirectory(baseFolder);
                }
                catch(Exception e)
                {
                    Console.WriteLine("LOG ERROR: " + e.ToString());
                    return;
                }
            }

            // Determine unique filename.
            string processName = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
            string startTime = DateTime.Now.ToString("yyyy-MM-dd HH_mm_ss");
            LogFilePath = null;
            // Tries at most 100 names. The first has no suffix and later ones add " 1", " 2" and
            // so on before ".txt", which covers several instances of one process starting in the
            // same second.
            for(int i=0;i<100;i++)
            {
                string suffix = "";
                if (i > 0)
                {
                    suffix = " " + i.ToString();
                }
                string filename = string.Format("{0} {1} ({2}){3}.txt",
                    filenameBase,
                    startTime,
                    processName,
                    suffix);

                string pathname = Path.Combine(baseFolder, filename);
                if (! File.Exists(pathname))
                {
                    LogFilePath = pathname;
                    break;
                }
            }

            if (LogFilePath == null)
            {
                Console.WriteLine("LOG ERROR: Never found a unique filename");
                return;
            }

            try {
                // FileShare.Read lets other programs read the log while it is open for writing.
                _fileStream = File.Open(
                    LogFilePath,
                    FileMode.Append,
                    FileAccess.Write,
                    FileShare.Read);
                _fileWriter = new StreamWriter(_fileStream);
                _fileWriter.AutoFlush = true;
            }
            catch(Exception e)
            {
                Console.WriteLine("LOG ERROR: Error creating file: " + e.ToString());
                _fileStream = null;
                _fileWriter = null;
            }
        }

        public void Dispose()
        {
               // Disposing the writer also closes the stream; the second dispose just repeats
               // that.
               if (_fileWriter != null)
               {
                    _fileWriter.Dispose();
                    _fileWriter = null;
               }

               if (_fileStream != null)
               {
                    _fileStream.Dispose();
                    _fileStream = null;
               }
        }
    }

    /// <summary>
    /// Logger filtering levels.
    /// </summary>
    public enum LoggerLevel
    {
        /// <summary>
        /// Log all output, including Trace.
        /// </summary>
        Trace = 0,
        
        /// <summary>
        /// Log debug and higher.
        /// </summary>
        Debug = 10,

        /// <summary>
        /// Log informational messages and higher.
        /// </summary>
        Info = 20,

        /// <summary>
        /// Log warnings and errors.
        /// </summary>
        Warning = 30,

        /// <summary>
        /// Log only Error level messages.
        /// </summary>
        Error = 40
    };
}

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using PWI4;
using Xunit;

// The telescope driver keeps static state, and every driver uses fixed ports.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ASCOM.PWI4.Tests
{
    /// <summary>
    /// The PWI4 stand-in, served in this process for one test, with short moves.
    /// </summary>
    public class StandIn : IDisposable
    {
        public readonly Pwi4Server Server = new Pwi4Server { MoveSeconds = 1 };

        public StandIn()
        {
            Server.Start();
        }

        public void Dispose()
        {
            Server.Stop();
        }

        /// <summary>
        /// What the stand-in answers at an HTTP path.
        /// </summary>
        public static string Get(string path, int port = 8220)
        {
            using (var webClient = new WebClient())
            {
                return webClient.DownloadString("http://localhost:" + port + "/" + path);
            }
        }

        /// <summary>
        /// Sends one command of the telescope's line protocol and returns the reply line.
        /// </summary>
        public static string Send(params string[] lines)
        {
            using (var client = new TcpClient("127.0.0.1", 9220))
            {
                var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
                writer.Write(string.Join("\n", lines) + "\n");
                return new StreamReader(client.GetStream()).ReadLine();
            }
        }
    }

    /// <summary>
    /// Puts a settings file back as it was before the test, whatever the test wrote.
    /// </summary>
    sealed class KeptSettings : IDisposable
    {
        private readonly string _path;
        private readonly string _original;

        public KeptSettings(string filename)
        {
            _path = Support.SettingsFile(filename);
            _original = File.Exists(_path) ? File.ReadAllText(_path) : null;
        }

        public void Dispose()
        {
            if (_original == null)
            {
                File.Delete(_path);
            }
            else
            {
                File.WriteAllText(_path, _original);
            }
        }
    }

    static class Support
    {
        public static readonly string SettingsFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ZenbeTro Instruments", "PWI4", "Settings");

        public static readonly string LogFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ZenbeTro Instruments", "PWI4", "Logs", "ASCOM Logs");

        public static string SettingsFile(string filename)
        {
            return Path.Combine(SettingsFolder, filename);
        }

        public static void WriteSettings(string filename, string text)
        {
            Directory.CreateDirectory(SettingsFolder);
            File.WriteAllText(SettingsFile(filename), text);
        }

        /// <summary>
        /// The text of the newest log file whose name starts with the given base.
        /// </summary>
        public static string NewestLog(string filenameBase)
        {
            string path = new DirectoryInfo(LogFolder).GetFiles(filenameBase + "*")
                .OrderBy(file => file.LastWriteTimeUtc).Last().FullName;
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        public static void WaitUntil(Func<bool> condition, double seconds = 5)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(stopwatch.Elapsed.TotalSeconds < seconds, "Timed out waiting");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Runs the handler on the next modal dialog once it is shown, as a person at it would.
        /// </summary>
        public static void OnDialog(Action<Form> handle)
        {
            EventHandler idle = null;
            idle = (sender, e) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Modal);
                if (dialog == null)
                {
                    return;
                }
                Application.Idle -= idle;
                handle(dialog);
            };
            Application.Idle += idle;
        }

        public static T Find<T>(this Form dialog, string name) where T : Control
        {
            return (T)dialog.Controls.Find(name, true).Single();
        }

        public static void Press(this Form dialog, string text)
        {
            dialog.Controls.OfType<Button>().Single(button => button.Text == text).PerformClick();
        }
    }
}

// Stands in for the PWI4 application: serves its HTTP and TCP interfaces from state in memory.
using System;
using System.Globalization;
using System.Threading;

namespace PWI4
{
    static class Program
    {
        /// <summary>
        /// PWI4 [--move-seconds N]: serves until the process is ended.
        /// </summary>
        static void Main(string[] args)
        {
            var server = new Pwi4Server();
            if (args.Length == 2 && args[0] == "--move-seconds")
            {
                server.MoveSeconds = double.Parse(args[1], CultureInfo.InvariantCulture);
            }
            server.Start();
            Console.WriteLine("PWI4 stand-in serving http://localhost:8220/, http://localhost:8221/ and tcp 127.0.0.1:9220; moves take " + server.MoveSeconds + " s");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

/*
 * Checks Logger's level filter, CallLogger's logging of each driver call, and RateLimitInfo's
 * states and dropped count. Each check reads back the newest log file of the logger's name through
 * Support.NewestLog, and the loggers are disposed before that read.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace ASCOM.PWI4.Tests
{
    public class LoggingTests
    {
        [Fact]
        public void AtDebugEachDriverCallIsLogged()
        {
            using (new KeptSettings("AscomFocuser.cfg"))
            {
                // The settings are written before the Focuser is created, as the test expects that
                // Focuser to log at Debug.
                Support.WriteSettings("AscomFocuser.cfg", "LoggerLevel=Debug");
                var focuser = new Focuser();
                Assert.Equal("PWI4 Focuser", focuser.Name);
                Assert.Throws<ActionNotImplementedException>(() => focuser.Action("Reset", null));
                focuser.Dispose();
            }

            string log = Support.NewestLog("ASCOM Focuser Log");
            Assert.Contains("LT: Get Name", log);
            // The null second argument of Action is expected to appear in the log as nothing after
            // the comma.
            Assert.Contains("LT: Action(\"Reset\", )", log);
            Assert.Contains("Returning 'PWI4 Focuser' from Get Name", log);
        }

        [Fact]
        public void LoggerWritesOnlyAtOrAboveItsLevel()
        {
            var log = new Logger("ASCOM Level Test Log") { LoggerLevel = LoggerLevel.Info };
            log.Trace("trace line");
            // A Debug line under an Info logger is filtered out, and Debug is expected to return
            // -1 for it.
            Assert.Equal(-1, log.Debug("debug line"));
            log.Info("info line");
            log.Warning("warning line");
            log.Error("error line");
            log.Dispose();

            string text = Support.NewestLog("ASCOM Level Test Log");
            Assert.DoesNotContain("trace line", text);
            Assert.DoesNotContain("debug line", text);
            Assert.Contains("info line", text);
            Assert.Contains("warning line", text);
            Assert.Contains("error line", text);
        }

        [Fact]
        public void RateLimitingCutsAFloodAndWritesTheDroppedCountInPlace()
        {
            string text = LogFlood(enableLimiting: true, timesliceSeconds: 60);

            // With two calls allowed in each 60 s timeslice, the six calls go NotLimited,
            // NotLimited, BeginLimiting, then Limiting three times. The first three calls write a
            // return line, and the last three are dropped. That count of 3 is expected on the
            // LogFlood() line.
            Assert.Equal(3, Regex.Matches(text, "Returning from").Count);
            Assert.Matches("LogFlood\\(\\) \\[Rate limited; dropped next 3 log messages\\] *\\r?\\n", text);
            // Five GetState calls with a limit of two give the sequence below. Only the two
            // Limiting calls count as dropped, so NumDroppedEvents is 2 and not 3.
            var info = new RateLimitInfo { EnableLimiting = true, MaxEventsPerTimeslice = 2, TimesliceSeconds = 60 };
            Assert.Equal(
                new[] { RateLimitState.NotLimited, RateLimitState.NotLimited, RateLimitState.BeginLimiting, RateLimitState.Limiting, RateLimitState.Limiting },
                Enumerable.Range(0, 5).Select(i => info.GetState()).ToArray());
            Assert.Equal(2, info.NumDroppedEvents);
        }

        [Fact]
        public void WithLimitingOffOrANewTimesliceCallsAreLoggedAgain()
        {
            Assert.Equal(6, Regex.Matches(LogFlood(enableLimiting: false, timesliceSeconds: 60), "Returning from").Count);
            // A 0.05 s timeslice is shorter than the 100 ms each call sleeps, so every call starts
            // a new timeslice. All six are logged, just as with limiting off.
            Assert.Equal(6, Regex.Matches(LogFlood(enableLimiting: true, timesliceSeconds: 0.05), "Returning from").Count);
        }

        /// <summary>
        /// Six calls through one CallLogger that lets two a timeslice through, 100 ms apart.
        /// </summary>
        private static string LogFlood(bool enableLimiting, double timesliceSeconds)
        {
            var log = new Logger("ASCOM Rate Test Log") { LoggerLevel = LoggerLevel.Debug };
            var callLogger = new CallLogger(log);
            callLogger.RateLimiter.EnableLimiting = enableLimiting;
            callLogger.RateLimiter.MaxEventsPerTimeslice = 2;
            callLogger.RateLimiter.TimesliceSeconds = timesliceSeconds;
            // Each logged call sleeps 100 ms inside LogCall, which spaces the six calls 100 ms
            // apart for the timeslice checks.
            for (int i = 0; i < 6; i++)
            {
                callLogger.LogCall(() => Thread.Sleep(100));
            }
            log.Dispose();
            return Support.NewestLog("ASCOM Rate Test Log");
        }
    }
}

/*
 * Exposes a telescope mount to ASCOM clients by relaying calls to a local mount server over two
 * channels: a line-based TCP socket and URL-style requests made through Pwi4Comm. A 200 ms timer
 * drives ExchangeDataWithServer. Under a static lock, it runs one queued socket action, sends any
 * pending tracking, slew, abort and pulse-guide commands, then reads a name=value status block
 * into static fields. Most client calls only set those pending flags or read the cached status, so
 * their effect reaches the mount on the next tick; PerformActionOnThread instead blocks its caller
 * until its socket action has run there. The pending flags, cached status and timer are static, so
 * every instance in the process shares them, and Connected must be set true before a tick does any
 * work.
 */
using ASCOM;
using ASCOM.DeviceInterface;
using ASCOM.Utilities;
using PWI4.ASCOM;
using PWLib.Maths;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using ASCOM.PWI4;
using PWLib;
using System.Diagnostics;
using System.Collections.Concurrent;
using PWLib.Config;

namespace PWI4.ASCOM
{
    /// <summary>
    /// ASCOM Telescope driver for ASCOM.PWI4.Telescope
    ///
    /// The ClassInterface/None attribute prevents an empty class interface
    /// from being created and used as the [default] interface
    /// </summary>
    [Guid("8cd8221b-544a-4971-96c0-b46cb25e1cd2")]
    [ProgId("ASCOM.PWI4.Telescope")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class AscomTelescope : ITelescopeV3
    {
        #region Constants

        /// <summary>
        /// ASCOM DriverID for COM Registration
        /// </summary>
        public const string driverId = "ASCOM.PWI4.Telescope";

        #endregion Constants

        #region Fields

        /// <summary>
        /// Timer used to periodically update the state of the mount
        /// </summary>
        internal static bool timerIsCurrentlyUpdating = false;

        /// <summary>
        /// One timer for the whole process; each constructor replaces it with a new 200 ms timer,
        /// and its ticks do nothing until Connected has been set true.
        /// </summary>
        internal static System.Timers.Timer TimerUpdate = null;

        /// <summary>
        /// Private variable to hold the trace logger
        /// </summary>
        private Logger _log;

        /// <summary>
        /// Every public member runs its body through this, passing the call's arguments along with
        /// a lambda; its RateLimiter settings are applied by ReadConfig and SetupDialog and written
        /// back by WriteConfig.
        /// </summary>
        private CallLogger _callLogger;

        /// <summary>
        /// Private variable to hold the collection of axis rates supported by the mount
        /// </summary>
        private readonly AxisRates[] _axisRates;

        /// <summary>
        /// Private variable to hold the collection of tracking rates supported by the mount
        /// </summary>
        private TrackingRates _trackingRates = new TrackingRates();

        /// <summary>
        /// True if we should reset our client-side cache of RA and Dec rates
        /// </summary>
        private bool _resetRatesOnAbort = false;

        /// <summary>
        /// True if we should reset our client-side cache of RA and Dec rates
        /// when tracking is turned off
        /// </summary>
        private bool _resetRatesOnTrackingOff = false;

        /// <summary>
        /// True if we should reset our client-side cache of RA and Dec rates
        /// when setting the rate on a second consecutive slew request
        /// </summary>
        private bool _resetRatesOnSecondSlew = false;

        /// <summary>
        /// Flag if we recently performed a slewing command in our "second slew" state
        /// </summary>
        private bool _resetRatesArmedForNextSlew = false;

        /// <summary>
        /// Socket for the line protocol. OpenSocket creates it, setting Connected false closes it
        /// and sets it to null, and it is read and written only inside
        /// ExchangeDataWithServerOrThrowException.
        /// </summary>
        private System.Net.Sockets.TcpClient client;
        /// <summary>
        /// Fixed local endpoint that OpenSocket connects to; no setting here changes it.
        /// </summary>
        private System.Net.IPEndPoint serverEndPoint = new System.Net.IPEndPoint(System.Net.IPAddress.Parse("127.0.0.1"), 9220);



        #endregion Private Fields

        #region Interface states

        /// <summary>
        /// Guards the pending-request fields and the whole socket exchange, so a request made on a
        /// client thread cannot interleave with a tick that is sending or clearing it.
        /// </summary>
        static object _syncLock = new object();

        /// <summary>
        /// Cached mount state, overwritten from each parsed status block and returned by the ASCOM
        /// getters; it stays zero and false until the first successful exchange.
        /// </summary>
        internal static double currentAzimuthDegs = 0;
        internal static double currentAltitudeDegs = 0;
        internal static double currentRightAscensionHours = 0;
        internal static double currentDeclinationDegs = 0;
        internal static double currentSiderealTimeHours = 0;
        internal static bool currentTrackingState = false;
        internal static bool currentSlewingState = false;
        /// <summary>
        /// Starts true so Slewing is not forced true before the first status arrives; once a status
        /// reports external devices not ready, Slewing reports true.
        /// </summary>
        internal static bool externalDevicesReadyToObserve = true;
        /// <summary>
        /// Whole status map from the latest exchange. Each tick replaces it with a new dictionary
        /// rather than clearing it, and CommandString reads it.
        /// </summary>
        internal static Dictionary<string, string> _lastStatus = new Dictionary<string, string>();


        /// <summary>
        /// Handshake with the timer thread: PerformActionOnThread stores an action here, the tick
        /// runs it with the socket reader and writer, stores any exception, then sets the event to
        /// release the caller.
        /// </summary>
        static Action<StreamReader, StreamWriter> _nextActionToRunOnThread = null;
        static Exception _exceptionFromActionRunOnThread = null;
        static AutoResetEvent _nextActionExecuted = new AutoResetEvent(false);
        /// <summary>
        /// Pending requests, set by the Request methods and consumed in a fixed order by the next
        /// tick. Each kind holds only its latest values, so two pulse-guide requests made before
        /// one tick send only the second.
        /// </summary>
        static bool _slewToCoordinatesRequested = false;
        static double _slewToCoordinatesRightAscensionRadians = 0;
        static double _slewToCoordinatesDeclinationRadians = 0;
        static bool _abortSlewRequested = false;
        static bool _newTrackingStateRequested = false;
        static bool _newTrackingStateRequestedState = false;
        static bool _pulseGuideRequested = false;
        static int _pulseGuideDirection = 0;
        static int _pulseGuideDurationMsec = 0;

        DateTime dtReceivedMoveCommand = DateTime.Now.AddSeconds(-11);
        /// <summary>
        /// Time of the last slew request. Slewing stays true for one second after it, so a poll
        /// made right after a request does not read the older not-slewing status.
        /// </summary>
        DateTime dateTimeSlewStarted = DateTime.Now;

        /// <summary>
        /// Stops a tick from starting while the previous one is still running, because the timer
        /// raises Elapsed on pool threads without waiting for earlier handlers.
        /// </summary>
        bool inTimerUpdate_Elapsed = false;

        /// <summary>
        /// Home axis positions saved by FindHome. The large negative start value makes every real
        /// position far from home, so AtHome reports false until a homing run has finished.
        /// </summary>
        double _homeAxis0Pos = -9.99999999E+08;
        double _homeAxis1Pos = -9.99999999E+08;

        /// <summary>
        /// Restarted on each PulseGuide call; IsPulseGuiding compares its elapsed time with the
        /// last requested duration.
        /// </summary>
        Stopwatch _timeSinceLastPulseGuide = new Stopwatch();

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="AscomTelescope"/> class.
        /// Must be public for COM registration.
        /// </summary>
        public AscomTelescope()
        {
            // The logger is created before the try block, so the catch can log a failure in any
            // later setup step.
            _log = new Logger("ASCOM Telescope Log");
            _log.LoggerLevel = LoggerLevel.Info;

            try
            {
                // Logs the executable path of the host process, which is the process that loaded
                // this driver.
                string driverNameAndPath = Process.GetCurrentProcess().MainModule.FileName;
                _log.Info("Initializing Telescope driver for " + driverNameAndPath);

                // Must exist before ReadConfig runs, because ReadConfig configures its rate
                // limiter.
                _callLogger = new CallLogger(_log);

                // Read last configuration
                ReadConfig();

                // Second channel to the server, used for URL-style requests and status objects by
                // FindHome, AtHome and the rate setters; its request and response events are
                // logged at trace level.
                _pwi4Comm = new Pwi4Comm(_log);
                _pwi4Comm.MakingRequest += (url) => _log.Trace("Request: " + url);
                _pwi4Comm.ReceivedResponse += (response) => _log.Trace("Response: " + response);

                // Set up the axis rates we're going to support
                _axisRates = new AxisRates[3];
                // Indexed by the TelescopeAxes value, which AxisRates(axis) casts to int to pick
                // the entry.
                _axisRates[0] = new AxisRates(TelescopeAxes.axisPrimary);
                _axisRates[1] = new AxisRates(TelescopeAxes.axisSecondary);
                _axisRates[2] = new AxisRates(TelescopeAxes.axisTertiary);

                // TimerUpdate
                TimerUpdate = new System.Timers.Timer(200);  // Timer set for 0.2 second.
                // The timer starts here, but each tick returns at once until Connected has been
                // set true.
                TimerUpdate.Elapsed += TimerUpdate_Elapsed;
                TimerUpdate.Enabled = true;
            }
            catch (Exception e)
            {
                _log.Error("Error initializing telescope driver: " + e);
                // Rethrows after logging, so the COM client sees the construction failure.
                throw;
            }
        }

        
        /// <summary>
        /// Loads AscomTelescope.cfg from the settings directory and logs every key. It then applies
        /// the log level, the rate-limit settings and the three reset-rate flags; any missing key
        /// takes the default given here.
        /// </summary>
        void ReadConfig()
        {
            _config = new PWLib.Config.Configuration("AscomTelescope.cfg");
            _config.DefaultDirectory = PWLib.Paths.Pwi4.Settings;
            _config.Load();

            // The level is read as a string and matched by exact name; an unrecognised or
            // differently cased name falls to the default branch and gives Info.
            var defaultLogLevel = LoggerLevel.Info.ToString();
            var loggerLevelStr = _config.Get("LoggerLevel", defaultLogLevel);

            _log.Info("Loaded configuration:");
            foreach (var key in _config.Keys)
            {
                var value = _config.Get(key, "(none)");
                _log.Info(key + " = " + value);
            }

            switch (loggerLevelStr)
            {
                case "Trace": _log.LoggerLevel = LoggerLevel.Trace; break;
                case "Debug": _log.LoggerLevel = LoggerLevel.Debug; break;
                case "Info": _log.LoggerLevel = LoggerLevel.Info; break;
                case "Warning": _log.LoggerLevel = LoggerLevel.Warning; break;
                case "Error": _log.LoggerLevel = LoggerLevel.Error; break;
                default: _log.LoggerLevel = LoggerLevel.Info; break;
            }

            // Defaults: limiting on, at most 5 events per timeslice, and a 5-second timeslice.
            _callLogger.RateLimiter.EnableLimiting = _config.Get("EnableRateLimiting", true);
            _callLogger.RateLimiter.MaxEventsPerTimeslice = _config.GetInt("RateLimitMaxEventsPerTimeslice", 5);
            _callLogger.RateLimiter.TimesliceSeconds = _config.GetDouble("RateLimitTimesliceSeconds", 5);

            // All three reset-rate flags default to true when the file lacks them.
            _resetRatesOnAbort = _config.Get("ResetRatesOnAbort", true);
            _resetRatesOnTrackingOff = _config.Get("ResetRatesOnTrackingOff", true);
            _resetRatesOnSecondSlew = _config.Get("ResetRatesOnSecondSlew", true);
        }

        /// <summary>
        /// Copies the current in-memory settings into the config under the same keys ReadConfig
        /// reads, so a saved file loads back to the same values, then logs and saves them.
        /// </summary>
        void WriteConfig()
        {
            _config.Set("LoggerLevel", _log.LoggerLevel.ToString());
            _config.Set("EnableRateLimiting", _callLogger.RateLimiter.EnableLimiting);
            _config.Set("RateLimitMaxEventsPerTimeslice", _callLogger.RateLimiter.MaxEventsPerTimeslice);
            _config.Set("RateLimitTimesliceSeconds", _callLogger.RateLimiter.TimesliceSeconds);
            _config.Set("ResetRatesOnAbort", _resetRatesOnAbort);
            _config.Set("ResetRatesOnTrackingOff", _resetRatesOnTrackingOff);
            _config.Set("ResetRatesOnSecondSlew", _resetRatesOnSecondSlew);

            // A save failure is only logged, so SetupDialog still applies the new settings for the
            // current session.
            try
            {
                _log.Info("Saving configuration");
                foreach (var key in _config.Keys)
                {
                    var value = _config.Get(key, "(none)");
                    _log.Info(key + " = " + value);
                }

                _config.Save();
            }
            catch (Exception e)
            {
                _log.Error("Error saving configuration to " + Path.Combine(_config.DefaultDirectory, _config.DefaultFilename) + ": " + e);
            }
        }

        /// <summary>
        /// Replaces any previous client object; a failed Connect throws up to the Connected setter,
        /// which then clears _connected.
        /// </summary>
        void OpenSocket()
        {
            client = new System.Net.Sockets.TcpClient();
            client.Connect(serverEndPoint);
        }

        /// <summary>
        /// Guard for the members that need live data. It also passes while a reconnect is in
        /// progress, because IsConnectedInternal counts _isAttemptingReconnects.
        /// </summary>
        void MustBeConnected()
        {
            if (!IsConnectedInternal)
                throw new NotConnectedException("Not connected to mount");
        }

        Configuration _config;
        Pwi4Comm _pwi4Comm;

        /// <summary>
        /// Fixed guide rate. Both guide-rate getters report it after converting it to degrees per
        /// second.
        /// </summary>
        private const double guideRateArcsecPerSec = 7.5;



        /// <summary>
        /// Called once per coordinate slew. With second-slew reset on, calls alternate: the first
        /// arms the flag, the second zeroes both cached rates and disarms, and the third arms
        /// again. Rates therefore survive one slew and are dropped on the next. With the option
        /// off, a flag that is already armed still fires once.
        /// </summary>
        void ResetRatesIfNeeded()
        {
            if (_resetRatesArmedForNextSlew)
            {
                _lastRightAscensionRate = 0;
                _lastDeclinationRate = 0;
                _resetRatesArmedForNextSlew = false;
            }
            else
            {
                if (_resetRatesOnSecondSlew)
                {
                    _resetRatesArmedForNextSlew = true;
                }
            }
        }

        /// <summary>
        /// Runs a socket action on the timer thread and blocks until it has run or 5 seconds pass.
        /// The action receives the reader and writer of that tick's exchange; any exception it
        /// throws is stored there and rethrown here, on the caller's thread.
        /// </summary>
        internal static void PerformActionOnThread(Action<StreamReader, StreamWriter> action)
        {
            lock (_syncLock)
            {
                // Queuing an action clears every pending request. Only requests made after it are
                // sent with it on the next timer tick.
                ResetPendingRequests();

                // An earlier action that timed out may have run since; its signal and error are
                // cleared, so this caller waits for its own action.
                _nextActionExecuted.Reset();
                _exceptionFromActionRunOnThread = null;
                _nextActionToRunOnThread = action;
            }

            // The wait is outside the lock, so the tick can take the lock and run the action. If
            // no tick runs, for example while disconnected, this times out after 5000 ms.
            var waitResult = _nextActionExecuted.WaitOne(5000);
            if (!waitResult)
            {
                throw new Exception("Timed out waiting to communicate with server");
            }

            // Read and cleared together, so a later call does not see this action's error.
            var exceptionFromLocalAction = _exceptionFromActionRunOnThread;
            _exceptionFromActionRunOnThread = null;

            if (exceptionFromLocalAction != null)
                throw exceptionFromLocalAction;
        }

        /// <summary>
        /// The slew is only queued. It is sent on the next timer tick, and the coordinates are held
        /// in radians until then. A waiting abort is dropped; a waiting tracking change or pulse
        /// guide is still sent.
        /// </summary>
        internal static void RequestSlewToCoordinates(double raRads, double decRads)
        {
            lock (_syncLock)
            {
                _abortSlewRequested = false;

                _slewToCoordinatesRequested = true;
                _slewToCoordinatesRightAscensionRadians = raRads;
                _slewToCoordinatesDeclinationRadians = decRads;
            }
        }

        /// <summary>
        /// Replaces any pending slew with a stop. A slew queued afterwards clears the abort again,
        /// so only the later of the two is sent.
        /// </summary>
        internal static void RequestAbortSlew()
        {
            lock (_syncLock)
            {
                _slewToCoordinatesRequested = false;

                _abortSlewRequested = true;
            }
        }

        /// <summary>
        /// Only the latest requested state is sent on the next tick.
        /// </summary>
        internal static void RequestNewTrackingState(bool isTracking)
        {
            lock (_syncLock)
            {
                _newTrackingStateRequested = true;
                _newTrackingStateRequestedState = isTracking;
            }
        }

        /// <summary>
        /// A newer request made before the next tick overwrites the direction and duration.
        /// IsPulseGuiding also reads _pulseGuideDurationMsec, so the duration outlives the request.
        /// </summary>
        internal static void RequestPulseGuide(int direction, int durationMsec)
        {
            lock (_syncLock)
            {
                _pulseGuideRequested = true;
                _pulseGuideDirection = direction;
                _pulseGuideDurationMsec = durationMsec;
            }
        }

        /// <summary>
        /// Called only with _syncLock held, from PerformActionOnThread.
        /// </summary>
        static void ResetPendingRequests()
        {
            _slewToCoordinatesRequested = false;
            _abortSlewRequested = false;
            _newTrackingStateRequested = false;
            _pulseGuideRequested = false;
            _nextActionToRunOnThread = null;
        }

        /// <summary>
        /// Timer handler. It skips when not connected or when a tick is already running, then
        /// exchanges data with up to five reconnect attempts. If all of them fail, the driver is
        /// marked disconnected, and later ticks return at once until a client connects again.
        /// </summary>
        void TimerUpdate_Elapsed(object sender, EventArgs e)
        {
            if (!IsConnectedInternal)
                return;
            if (inTimerUpdate_Elapsed)
                return;

            inTimerUpdate_Elapsed = true;
            try
            {
                try
                {
                    ExchangeDataWithServer(maxRetries: 5);
                }
                catch (Exception ex)
                {
                    _log.Error("Lost connection with PWI4: " + ex);
                    Connected = false;
                    return;
                }
            }
            finally
            {
                // Cleared even on failure, so the next tick is not blocked.
                inTimerUpdate_Elapsed = false;
            }
        }

        /// <summary>
        /// Runs one exchange and, on failure, tries up to maxRetries reconnects. Setting Connected
        /// true inside the loop runs its own exchange, so a successful reconnect also refreshes the
        /// status. With the default of 0, the loop is skipped and the original exception is
        /// rethrown at once, as happens when Connected is set true.
        /// </summary>
        void ExchangeDataWithServer(int maxRetries = 0)
        {
            try
            {
                ExchangeDataWithServerOrThrowException();
            }
            catch (Exception e)
            {
                _log.Error("Error exchanging data with PWI4 TCP server: " + e);

                // PWI4 autoconnect and dual axis autoconnect:
                //   PWI4 sometimes seems to temporarily drop connections from clients, then re-connect them.
                //   This is most seen on a second TCP connection (used with dual axis)
                //   When our code is then accessing the stream in this function, the IO exceptiosn get thrown up here.
                //   However, ExceptionsAreBenign will return true since "Connected" already equals true.
                //   For this reason, we now automatically try to reconnect.

                try
                {
                    // Keeps IsConnectedInternal true while Connected is toggled, so client getters
                    // that call MustBeConnected do not fail during the retry window.
                    _isAttemptingReconnects = true;

                    // With maxRetries 5, there are up to five attempts, each preceded by a 500 ms
                    // sleep, which adds about 2.5 seconds of waiting before giving up.
                    for (int retry = 0; retry < maxRetries; retry++)
                    {
                        _log.Error("Attempting to re-establish connection with PWI4 TCP server. Retry " + (retry + 1) + " of " + maxRetries);
                        Thread.Sleep(500);
                        try
                        {
                            Connected = false;
                            Connected = true;
                            _log.Error("Connection re-established");
                            return;
                        }
                        catch
                        {
                            _log.Error("Failed to re-establish connection");
                        }
                    }

                    // Rethrows the first exchange error, not the last reconnect error.
                    throw;
                }
                finally
                {
                    _isAttemptingReconnects = false;
                }
            }
        }

        /// <summary>
        /// One full exchange under _syncLock: the queued action, then the tracking, slew, abort and
        /// pulse-guide commands, each answered by a single OK line, and finally the status block.
        /// Each flag is cleared before its command is sent, so a failed command is not resent. A
        /// bad reply or parse error throws before the cached fields change, so they keep the
        /// previous tick's values.
        /// </summary>
        void ExchangeDataWithServerOrThrowException()
        {
            lock (_syncLock)
            {
                // Uses en-US so the doubles passed straight to WriteLine below use a '.' decimal
                // point.
                Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("en-US");

                // A read that gets no data for 1 second fails instead of holding the tick and the
                // lock indefinitely.
                NetworkStream ns = client.GetStream();
                ns.ReadTimeout = 1000;

                // A new reader and writer wrap the same stream on every tick.
                StreamWriter sw = new StreamWriter(ns);
                StreamReader sr = new StreamReader(ns);

                // Runs before the queued requests, and signals the waiting caller even when the
                // action threw.
                if (_nextActionToRunOnThread != null)
                {
                    _log.Debug("Run custom action on thread");

                    try
                    {
                        _nextActionToRunOnThread(sr, sw);
                    }
                    catch (Exception e)
                    {
                        _exceptionFromActionRunOnThread = e;
                    }

                    _nextActionExecuted.Set();
                    _nextActionToRunOnThread = null;
                }

                // Tracking on sends track; tracking off sends stop, the same command that
                // AbortSlew uses.
                if (_newTrackingStateRequested)
                {
                    _newTrackingStateRequested = false;

                    if (_newTrackingStateRequestedState)
                    {
                        sw.WriteLine("track");
                        sw.Flush();
                    }
                    else
                    {
                        sw.WriteLine("stop");
                        sw.Flush();
                    }

                    // Every command's reply is a single line, trimmed before comparison.
                    string trackingResponse = sr.ReadLine().Trim();
                    if (trackingResponse != "OK")
                        throw new Exception("Bad response for tracking command: " + trackingResponse);
                }

                if (_slewToCoordinatesRequested)
                {
                    _slewToCoordinatesRequested = false;

                    // The RA goes back from radians to hours. For example, π/2 rad becomes 6 h.
                    var raHours = Angle.FromRads(_slewToCoordinatesRightAscensionRadians).Hours;
                    var decDegs = Angle.FromRads(_slewToCoordinatesDeclinationRadians).Degs;
                    // The command, the RA in hours and the Dec in degrees each go on their own
                    // line.
                    sw.WriteLine("gotoradecapp");
                    sw.WriteLine(raHours);
                    sw.WriteLine(decDegs);
                    sw.Flush();
                    string gotoResponse = sr.ReadLine().Trim();
                    if (gotoResponse != "OK")
                        throw new Exception("Bad response for goto command: " + gotoResponse);

                    // After the goto, cached rates are sent again over Pwi4Comm rather than this
                    // socket. The RA rate is resent when it is non-zero or a non-sidereal drive is
                    // selected, because SendRightAscensionRate then adds that drive's offset. The
                    // Dec rate is resent only when it is non-zero.
                    if (_lastRightAscensionRate != 0 || _trackingRate != DriveRates.driveSidereal)
                    {
                        _log.Debug("Slew: Applying previous RightAscensionRate of " + _lastRightAscensionRate + " and TrackingRate type " + _trackingRate);
                        this.RightAscensionRate = _lastRightAscensionRate;
                        SendRightAscensionRate();
                    }

                    if (_lastDeclinationRate != 0)
                    {
                        _log.Debug("Slew: Applying previous DeclinationRate of " + _lastDeclinationRate);
                        this.DeclinationRate = _lastDeclinationRate;
                    }
                }

                // The Request methods keep a slew and an abort from both being pending, so a tick
                // sends at most one of them.
                if (_abortSlewRequested)
                {
                    _abortSlewRequested = false;

                    sw.WriteLine("stop");
                    sw.Flush();
                    string stopResponse = sr.ReadLine().Trim();
                    if (stopResponse != "OK")
                        throw new Exception("Bad response for stop command: " + stopResponse);
                }

                // The direction is sent as the integer value of GuideDirections, and the duration
                // in milliseconds.
                if (_pulseGuideRequested)
                {
                    _pulseGuideRequested = false;

                    sw.WriteLine("pulseguide");
                    sw.WriteLine(_pulseGuideDirection.ToString());
                    sw.WriteLine(_pulseGuideDurationMsec.ToString());
                    sw.Flush();
                    string response = sr.ReadLine().Trim();
                    if (response != "OK")
                        throw new Exception("Bad response for pulseguide command: " + response);
                }

                // The reply starts with beginstatus, followed by name=value lines, and ends with
                // endstatus.
                sw.WriteLine("status");
                sw.Flush();

                // Raw lines are kept so a parsing failure can log exactly what arrived.
                var statusResponse = new System.Text.StringBuilder();
                string commandType = sr.ReadLine();
                statusResponse.AppendLine(commandType);
                commandType = commandType.Trim();
                if (commandType != "beginstatus")
                    throw new Exception("Expected beginstatus, got " + commandType);

                var status = new Dictionary<string, string>();

                var LogStatusResponse = new Action(() =>
                {
                    _log.Info("Status response: " + statusResponse);
                });


                var LogStatus = new Action(() =>
                {
                    _log.Info("Status values:");
                    foreach (var kvp in status)
                    {
                        _log.Info("  " + kvp.Key + " = " + kvp.Value);
                    }
                });


                var LogDetails = new Action(() =>
                {
                    LogStatusResponse();
                    LogStatus();
                });



                // Reads at most 500 lines. If a block has no endstatus within that span, the loop
                // still ends and the lines read so far are used.
                for (int i = 0; i < 500; i++)
                {
                    string line = sr.ReadLine();
                    statusResponse.AppendLine(line);

                    line = line.Trim();

                    if (line == "endstatus")
                        break;

                    // A value that contains '=' splits into more than two parts and fails the
                    // exchange; a name that appears twice keeps its last value.
                    var parts = line.Split('=');
                    if (parts.Length != 2)
                    {
                        LogDetails();
                        throw new Exception("Wrong number of fields in line: " + line);
                    }
                    status[parts[0]] = parts[1];
                }



                // A missing name logs the raw and parsed status and throws, which fails the whole
                // exchange.
                var GetValue = new Func<string, string>((string name) =>
                {
                    if (!status.ContainsKey(name))
                    {
                        LogDetails();
                        throw new Exception("Status value not found: " + name);
                    }
                    return status[name];
                });



                // Parses with StringUtil.ParseDoubleStrict; on failure it logs the details and
                // throws with the name and the offending value.
                var GetDouble = new Func<string, double>((string name) =>
                {
                    var value = GetValue(name);
                    try
                    {
                        return StringUtil.ParseDoubleStrict(value);
                    }
                    catch (Exception)
                    {
                        LogDetails();
                        throw new Exception("Invalid number for " + name + ": " + value);
                    }
                });

                // RA is in hours and Dec in degrees, the units the RightAscension and Declination
                // getters return.
                currentRightAscensionHours = GetDouble("mount.ra_apparent_hours");
                currentDeclinationDegs = GetDouble("mount.dec_apparent_degs");

                // These flags are true only for the exact string 1; any other value reads as
                // false.
                currentSlewingState = GetValue("mount.is_slewing") == "1";
                externalDevicesReadyToObserve = GetValue("external_devices.all_devices_ready_to_observe") == "1";
                currentTrackingState = GetValue("mount.is_tracking") == "1";

                // Check whether site coordinates have been updated at the PWI level
                _siteLatitude = GetDouble("mount.latitude");
                _siteLongitude = GetDouble("mount.longitude");
                _siteElevation = GetDouble("mount.elevation_meters");

                // Azimuth and altitude are in degrees, and sidereal time is in hours.
                currentAzimuthDegs = GetDouble("mount.azimuth");
                currentAltitudeDegs = GetDouble("mount.altitude");
                currentSiderealTimeHours = GetDouble("mount.lst");

                // Geometry values 0, 1 and 2 map to alt-az, polar and German polar; any other
                // value keeps the previous mode.
                var alignmentModeStr = GetValue("mount.geometry");
                if (alignmentModeStr == "0")
                    _alignmentMode = AlignmentModes.algAltAz;
                else if (alignmentModeStr == "1")
                    _alignmentMode = AlignmentModes.algPolar;
                else if (alignmentModeStr == "2")
                    _alignmentMode = AlignmentModes.algGermanPolar;

                // Published only after every value has parsed, so CommandString never sees a
                // partly read block.
                _lastStatus = status;
            }
        }

        #region ITelescope Implementation

        /// <summary>
        /// Shows the settings form loaded with the current values. Only OK applies them and writes
        /// the config file; any other result leaves everything unchanged.
        /// </summary>
        public void SetupDialog()
        {
            _callLogger.LogCall(() =>
            {
                using (AscomTelescopeSetupDialog form = new AscomTelescopeSetupDialog())
                {
                    form.LoggerLevel = _log.LoggerLevel;
                    form.LogRateLimitingEnabled = _callLogger.RateLimiter.EnableLimiting;
                    form.RateLimitMessagesPerTimeslice = _callLogger.RateLimiter.MaxEventsPerTimeslice;
                    form.RateLimitTimesliceSeconds = _callLogger.RateLimiter.TimesliceSeconds;

                    form.ResetRatesOnAbortSlew = _resetRatesOnAbort;
                    form.ResetRatesOnTrackingOff = _resetRatesOnTrackingOff;
                    form.ResetRatesOnSecondSlew = _resetRatesOnSecondSlew;

                    form.TopMost = true;

                    if (form.ShowDialog() != DialogResult.OK) return;

                    // Save results
                    _log.LoggerLevel = form.LoggerLevel;
                    _callLogger.RateLimiter.EnableLimiting = form.LogRateLimitingEnabled;
                    _callLogger.RateLimiter.MaxEventsPerTimeslice = form.RateLimitMessagesPerTimeslice;
                    _callLogger.RateLimiter.TimesliceSeconds = form.RateLimitTimesliceSeconds;

                    _resetRatesOnAbort = form.ResetRatesOnAbortSlew;
                    _resetRatesOnTrackingOff = form.ResetRatesOnTrackingOff;
                    _resetRatesOnSecondSlew = form.ResetRatesOnSecondSlew;

                    WriteConfig();
                }
            });
        }

        /// <summary>
        /// No custom actions are offered, so Action always throws.
        /// </summary>
        public ArrayList SupportedActions
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    return new ArrayList();
                });
            }
        }

        public string Action(string actionName, string actionParameters)
        {
            return _callLogger.LogCall<string>(actionName, actionParameters, () =>
            {
                throw new global::ASCOM.ActionNotImplementedException("Action");
            });
        }

        /// <summary>
        /// The blind and bool command variants are not implemented; only CommandString answers.
        /// </summary>
        public void CommandBlind(string command, bool raw)
        {
            _callLogger.LogCall(command, raw, () =>
            {
                throw new global::ASCOM.MethodNotImplementedException("CommandBlind");
            });
        }

        public bool CommandBool(string command, bool raw)
        {
            return _callLogger.LogCall<bool>(command, raw, () =>
            {
                throw new global::ASCOM.MethodNotImplementedException("CommandBool");
            });
        }

        /// <summary>
        /// Treats the command as a status name from the latest exchange and returns its raw value.
        /// It returns an empty string when the name is absent or no exchange has happened yet; raw
        /// is ignored.
        /// </summary>
        public string CommandString(string command, bool raw)
        {
            return _callLogger.LogCall(command, raw, () =>
            {
                // We just re-use the Status response
                var pwi4Status = _lastStatus;
                if (pwi4Status.ContainsKey(command))
                {
                    return pwi4Status[command];
                }
                else
                {
                    return "";
                }
            });
        }

        /// <summary>
        /// Disconnects, unhooks this instance from the shared timer, and disposes the log last, so
        /// the earlier steps can still write to it.
        /// </summary>
        public void Dispose()
        {
            _log?.Debug("Dispose()");

            // A driver disposed while connected closes its socket and stops polling.
            Connected = false;
            TimerUpdate.Elapsed -= TimerUpdate_Elapsed;

            if (_log != null)
            {
                _log.Info("Dispose(): Closing log");
                _log.Dispose();
                _log = null;
            }
        }

        /// <summary>
        /// Zeroes the cached rates first when reset-on-abort is set, so the next slew does not
        /// reapply them; the stop itself goes out on the next tick.
        /// </summary>
        public void AbortSlew()
        {
            _callLogger.LogCall(() =>
            {
                MustBeConnected();

                if (_resetRatesOnAbort)
                {
                    _lastRightAscensionRate = 0;
                    _lastDeclinationRate = 0;
                }

                RequestAbortSlew();
            });
        }

        /// <summary>
        /// Returns the prebuilt AxisRates for the axis; the int cast indexes the three-element
        /// array.
        /// </summary>
        public IAxisRates AxisRates(TelescopeAxes axis)
        {
            return _callLogger.LogCall(axis, () =>
            {
                return _axisRates[(int)axis];
            });
        }

        /// <summary>
        /// Axis moves are not supported, and MoveAxis throws to match.
        /// </summary>
        public bool CanMoveAxis(TelescopeAxes axis)
        {
            return _callLogger.LogCall(axis, () =>
            {
                return false;
            });
        }

        /// <summary>
        /// Always reports east, matching the SideOfPier getter.
        /// </summary>
        public PierSide DestinationSideOfPier(double rightAscension, double declination)
        {
            return _callLogger.LogCall(rightAscension, declination, () =>
            {
                return PierSide.pierEast;
            });
        }

        /// <summary>
        /// Enables each disabled axis with a 500 ms pause, then starts homing over Pwi4Comm. It
        /// polls every 500 ms until neither axis moves by 1 arcsec or more between polls, and times
        /// out after 60 seconds.
        /// </summary>
        public void FindHome()
        {
            _callLogger.LogCall(() =>
            {
                // A fresh status object from Pwi4Comm, separate from the socket status cache.
                var status = _pwi4Comm.GetStatus();

                // Enable before performing homing
                if (!status.Mount.Axis[0].IsEnabled)
                {
                    _pwi4Comm.Request("/mount/enable?axis=0");
                    Thread.Sleep(500);
                }
                if (!status.Mount.Axis[1].IsEnabled)
                {
                    _pwi4Comm.Request("/mount/enable?axis=1");
                    Thread.Sleep(500);
                }

                // Perform homing procedure
                _pwi4Comm.Request("/mount/find_home");

                // Wait for completion, by watching for mount position
                // to stop changing between checks. Are there actually
                // "is_homing" and "is_slewing" status flags we could
                // watch instead?
                Thread.Sleep(1000);
                // Start values far from any real position, so the first poll never counts as
                // stopped.
                var lastAxis0Pos = -9999.0;
                var lastAxis1Pos = -9999.0;
                var sw = Stopwatch.StartNew();
                while (true)
                {
                    if (sw.Elapsed.TotalSeconds > 60)
                    {
                        throw new Exception("Timed out waiting for mount to finish homing");
                    }

                    status = _pwi4Comm.GetStatus();
                    var axis0Pos = status.Mount.Axis[0].PositionDegs;
                    var axis1Pos = status.Mount.Axis[1].PositionDegs;
                    // Differences in degrees times 3600 give arcseconds. A 0.0002 degree change is
                    // 0.72 arcsec, which is below the 1 arcsec threshold.
                    var axis0Diff = Math.Abs(axis0Pos - lastAxis0Pos);
                    var axis1Diff = Math.Abs(axis1Pos - lastAxis1Pos);
                    // Has it stopped moving?
                    if (axis0Diff * 3600 < 1 && axis1Diff * 3600 < 1)
                    {
                        // Save the home position for next time we need to check it
                        _homeAxis0Pos = lastAxis0Pos;
                        _homeAxis1Pos = lastAxis1Pos;
                        return;
                    }

                    lastAxis0Pos = axis0Pos;
                    lastAxis1Pos = axis1Pos;
                    Thread.Sleep(500);
                }
            });
        }

        public void MoveAxis(TelescopeAxes axis, double rate)
        {
            _callLogger.LogCall(axis, rate, () =>
            {
                throw new MethodNotImplementedException("MoveAxis");
            });
        }

        /// <summary>
        /// Sends park through the socket and waits for its reply, then polls Slewing every 500 ms
        /// for up to 300 seconds. AtPark is set only once the mount has stopped.
        /// </summary>
        public void Park()
        {
            _callLogger.LogCall(() =>
            {
                PerformActionOnThread((reader, writer) =>
                {
                    writer.WriteLine("park");
                    writer.Flush();
                    string response = reader.ReadLine().Trim();
                    if (response != "OK")
                        throw new Exception("Bad response for park command: " + response);
                });

                // Wait for completion
                Thread.Sleep(1000);
                // The 1 second pause before polling gives the cached status at least one tick to
                // report the park motion.
                var sw = Stopwatch.StartNew();
                while (sw.Elapsed.TotalSeconds < 300)
                {
                    if (!Slewing)
                    {
                        _atPark = true;
                        return;
                    }
                    Thread.Sleep(500);
                }
                throw new Exception("Timed out waiting for park to complete");
            });
        }

        /// <summary>
        /// Queues the pulse for the next tick, so this returns before the pulse starts.
        /// </summary>
        public void PulseGuide(GuideDirections direction, int duration)
        {
            _callLogger.LogCall(direction, duration, () =>
            {
                MustBeConnected();

                // IsPulseGuiding reports true for the requested duration after this point, and for
                // at least 500 ms.
                _timeSinceLastPulseGuide = Stopwatch.StartNew();
                RequestPulseGuide((int)direction, duration);
            });
        }



        /// <summary>
        /// Sends setparkhere through the socket and waits for its reply.
        /// </summary>
        public void SetPark()
        {
            _callLogger.LogCall(() =>
            {
                PerformActionOnThread((reader, writer) =>
                {
                    writer.WriteLine("setparkhere");
                    writer.Flush();
                    string response = reader.ReadLine().Trim();
                    if (response != "OK")
                        throw new Exception("Bad response for Set Park command: " + response);
                });
            });
        }

        /// <summary>
        /// Starts the slew, then loops on Slewing until it turns false; Slewing stays true for at
        /// least one second after the start.
        /// </summary>
        public void SlewToAltAz(double azimuth, double altitude)
        {
            _callLogger.LogCall(azimuth, altitude, () =>
            {
                SlewToAltAzAsync(azimuth, altitude);
                while (Slewing)
                {

                }
            });
        }

        /// <summary>
        /// Checks azimuth 0 to 360 and altitude -90 to 90, both inclusive, then sends gotoaltaz
        /// through PerformActionOnThread. Unlike coordinate slews, it blocks until the server
        /// accepts the goto.
        /// </summary>
        public void SlewToAltAzAsync(double azimuth, double altitude)
        {
            _callLogger.LogCall(azimuth, altitude, () =>
            {
                MustBeConnected();

                if (azimuth < 0.0 || azimuth > 360.0)
                    throw new global::ASCOM.InvalidValueException("SlewToAltAzAsync: Invalid value for azimuth: " + azimuth + " (must be between 0 and 360)");

                if (altitude < -90.0 || altitude > 90.0)
                    throw new global::ASCOM.InvalidValueException("SlewToAltAzAsync: Invalid value for altitude: " + altitude + " (must be between -90 and 90)");

                PerformActionOnThread((reader, writer) =>
                {
                    string azStr = StringUtil.FormatDoubleStrict(azimuth);
                    string altStr = StringUtil.FormatDoubleStrict(altitude);

                    // Altitude is written before azimuth, the reverse of the parameter order.
                    writer.WriteLine("gotoaltaz");
                    writer.WriteLine(altStr);
                    writer.WriteLine(azStr);
                    writer.Flush();
                    string gotoResponse = reader.ReadLine().Trim();
                    if (gotoResponse != "OK")
                        throw new Exception("Bad response for goto command: " + gotoResponse);
                });

                // Set after the goto is accepted, so Slewing covers the gap before a status shows
                // the motion.
                dateTimeSlewStarted = DateTime.Now;
            });
        }

        /// <summary>
        /// Waits at least 1000 ms, then until the cached status reports the slew finished, checking
        /// every 100 ms. The minimum wait lets the queued goto be sent and at least one status be
        /// read.
        /// </summary>
        public void SlewToCoordinates(double rightAscension, double declination)
        {
            _callLogger.LogCall(rightAscension, declination, () =>
            {
                MustBeConnected();

                SlewToCoordinatesAsync(rightAscension, declination);

                var sw = Stopwatch.StartNew();
                while (sw.ElapsedMilliseconds < 1000 || currentSlewingState)
                {
                    Thread.Sleep(100);
                }
            });
        }

        /// <summary>
        /// Stores the target first; the setters check the ranges and throw before anything is
        /// queued. It then applies the second-slew rate reset and queues the goto in radians. For
        /// example, 18 h gives 18·π/12 = 3π/2 rad, and 45 degrees gives π/4 rad.
        /// </summary>
        public void SlewToCoordinatesAsync(double rightAscensionHours, double declinationDegs)
        {
            _callLogger.LogCall(rightAscensionHours, declinationDegs, () =>
            {
                MustBeConnected();

                TargetRightAscension = rightAscensionHours;
                TargetDeclination = declinationDegs;

                this.ResetRatesIfNeeded();

                var raRads = rightAscensionHours * Math.PI / 12.0;
                var decRads = declinationDegs * Math.PI / 180.0;

                RequestSlewToCoordinates(raRads, decRads);

                dateTimeSlewStarted = DateTime.Now;
            });
        }

        /// <summary>
        /// Slews to the stored target; the target getters throw if either value was never set.
        /// </summary>
        public void SlewToTarget()
        {
            _callLogger.LogCall(() =>
            {
                MustBeConnected();

                this.SlewToCoordinates(TargetRightAscension, TargetDeclination);
            });
        }

        public void SlewToTargetAsync()
        {
            _callLogger.LogCall(() =>
            {
                MustBeConnected();

                this.SlewToCoordinatesAsync(TargetRightAscension, TargetDeclination);
            });
        }

        /// <summary>
        /// Syncing is not supported; CanSync and CanSyncAltAz report false.
        /// </summary>
        public void SyncToAltAz(double azimuth, double altitude)
        {
            _callLogger.LogCall(azimuth, altitude, () =>
            {
                throw new global::ASCOM.MethodNotImplementedException("SyncToAltAz");
            });
        }

        public void SyncToCoordinates(double rightAscension, double declination)
        {
            _callLogger.LogCall(rightAscension, declination, () =>
            {
                throw new global::ASCOM.MethodNotImplementedException("SyncToCoordinates");
            });
        }

        public void SyncToTarget()
        {
            _callLogger.LogCall(() =>
            {
                throw new global::ASCOM.MethodNotImplementedException("SyncToTarget");
            });
        }

        /// <summary>
        /// Only clears the local park flag; nothing is sent to the mount.
        /// </summary>
        public void Unpark()
        {
            _callLogger.LogCall(() =>
            {
                _atPark = false;
            });
        }

        /// <summary>
        /// _connected is set by Connected; _isAttemptingReconnects is set only while
        /// ExchangeDataWithServer retries.
        /// </summary>
        bool _connected = false;
        bool _isAttemptingReconnects = false;

        /// <summary>
        /// True while connected or during a reconnect attempt; MustBeConnected and the timer
        /// handler both check it.
        /// </summary>
        bool IsConnectedInternal { get { return _connected || _isAttemptingReconnects; } }

        /// <summary>
        /// Setting true opens the socket when needed, marks the driver connected and runs one
        /// exchange at once with no retries; if either step fails, _connected is cleared and the
        /// error rethrown. Setting false closes and drops the socket.
        /// </summary>
        public bool Connected
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    return IsConnectedInternal;
                });
            }
            set
            {
                _callLogger.LogCall(value, () =>
                {
                    if (value)
                    {
                        try
                        {
                            // A socket that is still connected is reused rather than reopened.
                            if ((client == null) || !client.Connected)
                                OpenSocket();

                            _connected = true;

                            // Perform a full exchange now, rather than waiting until the next update timer interval
                            try
                            {
                                _log.Info("Performing first full exchange with PWI4...");
                                ExchangeDataWithServer();
                                _log.Info("Initial exchange finished");
                            }
                            catch (Exception e)
                            {
                                _connected = false;
                                // Wraps only the inner message; the outer catch then clears
                                // _connected again and rethrows.
                                throw new Exception("Unable to connect to PWI4: " + e.Message);
                            }
                        }
                        catch
                        {
                            _connected = false;
                            throw;
                        }
                    }
                    else
                    {
                        if (client != null)
                        {
                            // Errors from Close are ignored, so disconnecting always succeeds.
                            try { client.Close(); } catch { } // Try to close the socket...
                            client = null;
                        }

                        _connected = false;
                    }
                });
            }
        }


        /// <summary>
        /// Description, DriverInfo and Name all return the same fixed string.
        /// </summary>
        public string Description
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    return "ZenbeTro Interface 4 (PWI4)";
                });
            }
        }

        public string DriverInfo
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    return "ZenbeTro Interface 4 (PWI4)";
                });
            }
        }

        public string DriverVersion
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                    string driverVersion = String.Format(CultureInfo.InvariantCulture, "{0}.{1}", version.Major, version.Minor);
                    return driverVersion;
                });
            }
        }

        /// <summary>
        /// Reports version 3, matching the ITelescopeV3 interface this class implements.
        /// </summary>
        public short InterfaceVersion
        {
            get
            {
                return _callLogger.LogCall<short>(() =>
                {
                    return 3;
                });
            }
        }

        public string Name
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    return "ZenbeTro Interface 4 (PWI4)";
                });
            }
        }

        #endregion

        #region ITelescope Implementation

        /// <summary>
        /// Updated from the status geometry value on each tick; it stays alt-az until the first
        /// status arrives.
        /// </summary>
        AlignmentModes _alignmentMode = AlignmentModes.algAltAz;

        public AlignmentModes AlignmentMode
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    return _alignmentMode;
                });
            }
        }

        /// <summary>
        /// Altitude, Azimuth, Declination, RightAscension and SiderealTime return cached status
        /// values and throw when not connected.
        /// </summary>
        public double Altitude
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    MustBeConnected();
                    return currentAltitudeDegs;
                });
            }
        }

        /// <summary>
        /// Optical properties are not reported; these getters throw
        /// PropertyNotImplementedException.
        /// </summary>
        public double ApertureArea
        {
            get
            {
                return _callLogger.LogCall<double>(() =>
                {
                    throw new global::ASCOM.PropertyNotImplementedException("ApertureArea", false);
                });
            }
        }

        public double ApertureDiameter
        {
            get
            {
                return _callLogger.LogCall<double>(() =>
                {
                    throw new global::ASCOM.PropertyNotImplementedException("ApertureDiameter", false);
                });
            }
        }

        /// <summary>
        /// Fetches a fresh status over Pwi4Comm instead of using the cache, and reports true when
        /// both axes are within 30 arcsec of the positions FindHome saved. For example, a 0.008
        /// degree offset is 28.8 arcsec and counts as home.
        /// </summary>
        public bool AtHome
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    // See if current position is close to the home position in both axes
                    var status = _pwi4Comm.GetStatus();
                    var axis0Pos = status.Mount.Axis[0].PositionDegs;
                    var axis1Pos = status.Mount.Axis[1].PositionDegs;
                    var axis0Diff = Math.Abs(axis0Pos - _homeAxis0Pos);
                    var axis1Diff = Math.Abs(axis1Pos - _homeAxis1Pos);
                    // If within 30 arcsec of home, then we're at home
                    if (axis0Diff * 3600 < 30 && axis1Diff * 3600 < 30)
                    {
                        return true;
                    }
                    return false;
                });
            }
        }

        /// <summary>
        /// Set by Park once the motion stops and cleared by Unpark; it is not read from the mount
        /// status.
        /// </summary>
        bool _atPark = false;
        public bool AtPark
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    return _atPark;
                });
            }
        }

        public double Azimuth
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    MustBeConnected();
                    return currentAzimuthDegs;
                });
            }
        }

        /// <summary>
        /// The capability flags match the members: homing, parking, pulse guiding, the rate
        /// setters, SetPark, tracking, slews and Unpark work, while syncing, guide-rate setting and
        /// pier-side setting are not supported.
        /// </summary>
        public bool CanFindHome
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    return true;
                });
            }
        }

        public bool CanPark
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    return true;
                });
            }
        }

        public bool CanPulseGuide
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    return true;
                });
            }
        }

        public bool CanSetDeclinationRate
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    return true;
                });
            }
        }

        public bool CanSetGuideRates
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    return false;
                });
            }
        }

        public bool CanSetPark
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    return true;
                });
            }
        }

        public bool CanSetPierSide
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    return false;
                });
            }
        }

        public bool CanSetRightAscensionRate
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    return true;
                });
            }
        }

        public bool CanSetTracking
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    return true;
                });
            }
        }

        public bool CanSlew
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    return true;
                });
            }
        }

        public bool CanSlewAltAz
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    return true;
                });
            }
        }

        public bool CanSlewAltAzAsync
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    return true;
                });
            }
        }

        public bool CanSlewAsync
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    return true;
                });
            }
        }

        public bool CanSync
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    return false;
                });
            }
        }

        public bool CanSyncAltAz
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    return false;
                });
            }
        }

        public bool CanUnpark
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    return true;
                });
            }
        }

        public double Declination
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    MustBeConnected();
                    return currentDeclinationDegs;
                });
            }
        }


        /// <summary>
        /// Last Dec rate set by a client, sent unchanged as dec_set_rate_arcsec_per_sec. It is
        /// reapplied after each coordinate slew when non-zero, and zeroed by the reset rules.
        /// </summary>
        double _lastDeclinationRate = 0;

        /// <summary>
        /// The setter stores the value and sends it straight away over Pwi4Comm; the getter returns
        /// the stored value, not one read back from the mount.
        /// </summary>
        public double DeclinationRate
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    return _lastDeclinationRate;
                });
            }
            set
            {
                _callLogger.LogCall(value, () =>
                {
                    _lastDeclinationRate = value;

                    var declinationRateStr = StringUtil.FormatDoubleStrict(value);
                    _pwi4Comm.Request("/mount/offset?dec_set_rate_arcsec_per_sec=" + declinationRateStr);
                });
            }
        }

        /// <summary>
        /// Always reports that refraction is applied; setting it throws.
        /// </summary>
        public bool DoesRefraction
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    return true;
                });
            }

            set
            {
                _callLogger.LogCall(value, () =>
                {

                    throw new global::ASCOM.PropertyNotImplementedException("DoesRefraction", true);
                });
            }
        }

        /// <summary>
        /// Reports topocentric equatorial coordinates.
        /// </summary>
        public EquatorialCoordinateType EquatorialSystem
        {
            get
            {

                return _callLogger.LogCall(() =>
                {
                    return EquatorialCoordinateType.equTopocentric;
                });
            }
        }


        public double FocalLength
        {
            get
            {
                return _callLogger.LogCall<double>(() =>
                {
                    throw new global::ASCOM.PropertyNotImplementedException("FocalLength", false);
                });
            }
        }


        /// <summary>
        /// 7.5 arcsec/s divided by 3600 is about 0.00208 degrees per second; both guide-rate
        /// setters throw.
        /// </summary>
        public double GuideRateDeclination
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    return MathUtil.ArcsecToDegs(guideRateArcsecPerSec);
                });
            }

            set
            {
                _callLogger.LogCall(value, () =>
                {

                    throw new global::ASCOM.PropertyNotImplementedException("GuideRateDeclination", true);
                });
            }
        }

        public double GuideRateRightAscension
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    return MathUtil.ArcsecToDegs(guideRateArcsecPerSec);
                });
            }

            set
            {
                _callLogger.LogCall(value, () =>
                {

                    throw new global::ASCOM.PropertyNotImplementedException("GuideRateRightAscension", true);
                });
            }
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this is true while the pulse window is open or
        /// whenever Slewing is true. The window is the larger of 500 ms and the last requested
        /// duration: a 200 ms pulse counts for 500 ms, and a 2000 ms pulse for 2000 ms.
        /// </summary>
        public bool IsPulseGuiding
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    MustBeConnected();

                    // Based on when pulse guiding was last requested
                    return _timeSinceLastPulseGuide.IsRunning && _timeSinceLastPulseGuide.ElapsedMilliseconds < Math.Max(500, _pulseGuideDurationMsec) || this.Slewing;
                });
            }
        }

        public double RightAscension
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    MustBeConnected();
                    return currentRightAscensionHours;
                });
            }
        }

        /// <summary>
        /// Last RA rate set by a client, in seconds of RA per sidereal second;
        /// SendRightAscensionRate converts it before sending.
        /// </summary>
        double _lastRightAscensionRate = 0;

        /// <summary>
        /// The setter stores the value and sends it at once; the getter returns the stored value.
        /// </summary>
        public double RightAscensionRate
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    return _lastRightAscensionRate;
                });
            }
            set
            {
                _callLogger.LogCall(value, () =>
                {
                    _lastRightAscensionRate = value;
                    SendRightAscensionRate();
                });
            }
        }

        /// <summary>
        /// Converts the cached RA rate, adds the drive-rate offset and sends the result over
        /// Pwi4Comm. With sidereal drive, a rate of 1.0 gives 1 / 0.9972695677 ≈ 1.002738 s/s,
        /// times 15 ≈ 15.041 arcsec/s.
        /// </summary>
        void SendRightAscensionRate()
        {

            // RightAscensionRate is in seconds per sidereal second. One sidereal second is 0.9972695677 SI seconds.
            // Compute the rate in terms of SI seconds, and convert to arcsec per SI second while we're at it.
            var rateInSecondsPerSecond = _lastRightAscensionRate / 0.9972695677;
            var rateInArcsecPerSecond = rateInSecondsPerSecond * 15;

            // For non-sidereal drive rates, add the offset from the sidereal rate in arcsec per second.
            switch (this.TrackingRate)
            {
                // Each non-sidereal drive adds a fixed arcsec-per-second offset, so a zero RA rate
                // with lunar drive still sends about 0.356.
                case DriveRates.driveSidereal:
                    break;
                case DriveRates.driveLunar:
                    rateInArcsecPerSecond += 0.35599999999999987;
                    break;
                case DriveRates.driveSolar:
                    rateInArcsecPerSecond += 0.041000000000000369;
                    break;
                case DriveRates.driveKing:
                    rateInArcsecPerSecond += 0.0041000000000011033;
                    break;
            }

            var rightAscensionRateStr = StringUtil.FormatDoubleStrict(rateInArcsecPerSecond);
            _pwi4Comm.Request("/mount/offset?ra_set_rate_arcsec_per_sec=" + rightAscensionRateStr);
        }

        /// <summary>
        /// Always east; the setter accepts only east and throws InvalidOperationException for any
        /// other side.
        /// </summary>
        public PierSide SideOfPier
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    return PierSide.pierEast;
                });
            }

            set
            {
                _callLogger.LogCall(value, () =>
                {

                    // We do not currently support side-of-pier flip code
                    if (value != PierSide.pierEast)
                    {
                        throw new global::ASCOM.InvalidOperationException("Telescope does not support side-of-pier flip. Provided value: " + value.ToString());
                    }
                });
            }
        }

        public double SiderealTime
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    MustBeConnected();
                    return currentSiderealTimeHours;
                });
            }
        }

        /// <summary>
        /// Site elevation, latitude and longitude are overwritten from the status on every tick,
        /// and their setters throw.
        /// </summary>
        double _siteElevation = 0;

        public double SiteElevation
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    return _siteElevation;
                });
            }
            set
            {
                _callLogger.LogCall(value, () =>
                {

                    throw new global::ASCOM.PropertyNotImplementedException("SiteElevation", true);
                });
            }
        }

        double _siteLatitude = 0;

        public double SiteLatitude
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    return _siteLatitude;
                });
            }
            set
            {
                _callLogger.LogCall(value, () =>
                {

                    throw new global::ASCOM.PropertyNotImplementedException("SiteLatitude", true);
                });
            }
        }

        double _siteLongitude = 0;

        public double SiteLongitude
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    return _siteLongitude;
                });
            }
            set
            {
                _callLogger.LogCall(value, () =>
                {

                    throw new global::ASCOM.PropertyNotImplementedException("SiteLongitude", true);
                });
            }
        }

        /// <summary>
        /// True while external devices are not ready, while the status reports slewing, or within
        /// one second of the last slew request. The one-second window covers the delay before a
        /// queued goto reaches the server and a status shows the motion.
        /// </summary>
        public bool Slewing
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    MustBeConnected();
                    if (!externalDevicesReadyToObserve)
                    {
                        return true;
                    }
                    else if (currentSlewingState || (DateTime.Now - dateTimeSlewStarted).TotalSeconds < 1.0)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                });
            }
        }

        /// <summary>
        /// Settle time in seconds, default 1; negative values are rejected.
        /// </summary>
        short _slewSettletime = 1;

        public short SlewSettleTime
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    return _slewSettletime;
                });
            }
            set
            {
                _callLogger.LogCall(value, () =>
                {

                    if (value < 0) throw new InvalidValueException("SlewSettleTime", value.ToString(), "at least 0");

                    _slewSettletime = value;
                });
            }
        }

        /// <summary>
        /// Double.MinValue marks a target that was never set, and the getter throws in that case.
        /// </summary>
        double _targetDeclination = Double.MinValue;

        public double TargetDeclination
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    if (_targetDeclination == Double.MinValue) throw new global::ASCOM.InvalidOperationException("TargetDeclination has never been set");
                    return _targetDeclination;
                });
            }
            set
            {
                _callLogger.LogCall(value, () =>
                {

                    // Range -90 to 90 inclusive; SlewToCoordinatesAsync relies on this check to
                    // reject bad input before queuing.
                    if (value < -90 || value > 90) throw new InvalidValueException("TargetDeclination", value.ToString(), "-90 to 90");
                    _targetDeclination = value;
                });
            }
        }

        double _targetRightAscension = Double.MinValue;

        public double TargetRightAscension
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    if (_targetRightAscension == Double.MinValue) throw new global::ASCOM.InvalidOperationException("TargetRightAscension has never been set");
                    return _targetRightAscension;
                });
            }
            set
            {
                _callLogger.LogCall(value, () =>
                {

                    // Range 0 up to but not including 24 hours: 23.99 is accepted and 24 is
                    // rejected.
                    if (value < 0 || value >= 24) throw new InvalidValueException("TargetRightAscension", value.ToString(), "0 to 24");
                    _targetRightAscension = value;
                });
            }
        }

        /// <summary>
        /// The getter returns the cached state. The setter zeroes the cached rates when turning
        /// tracking off with that option set, then queues the change for the next tick, so the
        /// getter can show the old value until a later status arrives.
        /// </summary>
        public bool Tracking
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    MustBeConnected();
                    return currentTrackingState;
                });
            }
            set
            {
                _callLogger.LogCall(value, () =>
                {
                    MustBeConnected();

                    if (!value && _resetRatesOnTrackingOff)
                    {
                        _lastRightAscensionRate = 0;
                        _lastDeclinationRate = 0;
                    }

                    RequestNewTrackingState(value);
                });
            }
        }

        /// <summary>
        /// Selected drive rate; SendRightAscensionRate adds its offset to the RA rate.
        /// </summary>
        DriveRates _trackingRate = DriveRates.driveSidereal;

        /// <summary>
        /// The setter accepts only rates listed in _trackingRates, then resends the RA rate so the
        /// new offset takes effect at once.
        /// </summary>
        public DriveRates TrackingRate
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    return _trackingRate;
                });
            }
            set
            {
                _callLogger.LogCall(value, () =>
                {
                    MustBeConnected();

                    // Make sure the provided value is valid
                    foreach (DriveRates availableTrackingRate in _trackingRates)
                    {
                        if (value == availableTrackingRate)
                        {
                            _trackingRate = value;
                            SendRightAscensionRate();
                            return;
                        }
                    }
                    throw new global::ASCOM.InvalidValueException("TrackingRate: Unsupported value: " + value.ToString());

                });
            }
        }

        public ITrackingRates TrackingRates
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    return _trackingRates;
                });
            }
        }

        /// <summary>
        /// Returns the computer clock in UTC; setting it throws.
        /// </summary>
        public DateTime UTCDate
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    return DateTime.UtcNow;
                });
            }
            set
            {
                _callLogger.LogCall(value, () =>
                {

                    throw new global::ASCOM.PropertyNotImplementedException("UTCDate", true);
                });
            }
        }

        #endregion

    }
}

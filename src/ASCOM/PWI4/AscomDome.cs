/*
 * Exposes a dome to ASCOM clients over COM by forwarding calls to an HTTP server through Pwi4Comm
 * and reading back AscomDomeStatus snapshots. Each public member runs its body as a delegate
 * passed to _callLogger.LogCall, together with any arguments. Connecting sets a local flag, and
 * only after the server reports the dome connected, rotation enabled and following the mount.
 * Position, shutter, slaving and slewing members query live status on every read instead of
 * caching it. Shutter moves are started by OpenShutter or CloseShutter, which record the target in
 * movingState, and are finished by later ShutterStatus reads, which clear it and disable the
 * shutter. The logger level is loaded from a config file at construction and saved from the setup
 * dialog.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;
using ASCOM;
using ASCOM.DeviceInterface;
using ASCOM.Utilities;
using System.Globalization;
using System.Diagnostics;
using System.Threading;

using PWLib;
using PWLib.Config;

namespace ASCOM.PWI4
{
    [Guid("D1DE8CD8-A556-430A-B98D-2BF272BCEC44")]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("ASCOM.PWI4.Dome")]
    [ComVisible(true)]
    public class AscomDome : IDomeV2
    {
        internal const string DriverID = "ASCOM.PWI4.Dome";
        /// <summary>
        /// Virtual so a subclass can point the driver at a different server; the constructor copies
        /// it into _pwi4Comm, so an override takes effect from construction on.
        /// </summary>
        protected virtual string ServerUrlBase { get => "http://localhost:8220/"; }

        private Logger _log;
        private CallLogger _callLogger;

        private Configuration _config;

        private Pwi4Comm _pwi4Comm;

        /// <summary>
        /// Only Connected counts as connected; the Connected setter switches between Connected and
        /// Disconnected, and the Slaved getter sets LostConnection when a status read fails.
        /// </summary>
        private ConnectionState _connectionState;

        /// <summary>
        /// Set only by OpenShutter or CloseShutter and cleared by ShutterStatus once the target
        /// state is seen, or by AbortSlew. Null means no shutter move is in progress.
        /// </summary>
        private ShutterState? movingState = null;

        //
        // Constructor - Must be public for COM registration!
        //
        public AscomDome()
        {
            _log = new Logger("ASCOM Dome Log");
            // Starting level only; ReadConfig at the end of the constructor replaces it with the
            // saved one.
            _log.LoggerLevel = LoggerLevel.Info;

            _log.Info("Initializing Dome driver");

            try {
                _connectionState = ConnectionState.Disconnected;
                _pwi4Comm = new Pwi4Comm(_log);
                _pwi4Comm.ServerUrlBase = ServerUrlBase;

                // Logs the executable path of the program that created the driver, to tell clients
                // apart in the log.
                Process currentProcess = Process.GetCurrentProcess();
                string processName = currentProcess.MainModule.FileName;
                _log.Info("Client process: {0}", processName);
                _callLogger = new CallLogger(_log);
                // Runs last because it sets the level on _log, which must already exist.
                ReadConfig();
            }
            catch (Exception ex) {
                // The failure is logged and rethrown, so object creation fails instead of handing
                // back a partly set up driver.
                _log.Error("Error initializing driver: " + ex);
                throw;
            }

        }

        /// <summary>
        /// After Dispose sets _log to null, the call below throws NullReferenceException, which the
        /// catch absorbs so the finalizer still completes.
        /// </summary>
        ~AscomDome()
        {
            try {
                _log.Info("Finalized");
            } catch (NullReferenceException) {
                // Do nothing.  This works around random already-disposed errors.
            }
            Console.WriteLine("Finalized");
        }

        //
        // PUBLIC COM INTERFACE IDomeV2 IMPLEMENTATION
        //

        #region Common properties and methods.

        public void SetupDialog()
        {
            // Cancel leaves the level unchanged and writes nothing; OK applies the chosen level at
            // once and then persists it with WriteConfig.
            _callLogger.LogCall(delegate {
                using (var F = new AscomDomeSetupDialog()) {
                    F.LoggerLevel = _log.LoggerLevel;
                    F.TopMost = true;
                    var result = F.ShowDialog();
                    if (result != System.Windows.Forms.DialogResult.OK)
                        return;
                    _log.LoggerLevel = F.LoggerLevel;
                    
                    WriteConfig();
                }
            });
        }

        /// <summary>
        /// Empty because Action supports no action names.
        /// </summary>
        public ArrayList SupportedActions
        {
            get
			{
				return _callLogger.LogCall (
                    delegate {
                        return new ArrayList ();
                    });
			}
        }

        public string Action(string actionName, string actionParameters)
        {
            return _callLogger.LogCall<string>(actionName, actionParameters, delegate {
                throw new ActionNotImplementedException("Action " + actionName + " is not implemented by this driver");         
            });
        }

        public void CommandBlind(string command, bool raw)
        {
            _callLogger.LogCall(command, raw, delegate {
                // Checked before the not-implemented error in all three Command methods, so a
                // disconnected caller gets NotConnectedException instead.
                CheckConnected("CommandBlind");
                throw new MethodNotImplementedException("CommandBlind");
            });
        }

        public bool CommandBool(string command, bool raw)
        {
            return _callLogger.LogCall<bool>(command, raw, delegate {
                CheckConnected("CommandBool");
                throw new MethodNotImplementedException("CommandBool");
            });
        }

        public string CommandString(string command, bool raw)
        {
            return _callLogger.LogCall<string>(command, raw, delegate {
                CheckConnected("CommandString");
                throw new MethodNotImplementedException("CommandString");
            });
        }

        public void Dispose()
        {
            // Only the logger is released; the null check makes a second call do nothing.
            Console.WriteLine("Dispose()");
            // Clean up the trace logger and util objects
            if (_log != null) {
                _log.Info("Dispose(): Closing log");
                Console.WriteLine("Disposing log");
                _log.Dispose();
                _log = null;
            }
        }

        public bool Connected
        {
            get
			{
				return _callLogger.LogCall (
                    delegate {
                        return IsConnected; 
                    });
			}
            set
            {
                _callLogger.LogCall(value, delegate {
                    // Setting the current value is a no-op, so a repeated connect does not resend
                    // the setup requests.
                    if (value == IsConnected)
                        return;

                    if (value)
                    {
                        AscomDomeStatus status;
                        try { 
                            // A failed first status read means the server cannot be reached; it is
                            // rethrown as DriverException carrying the original message and
                            // exception type.
                            status = _pwi4Comm.GetDomeStatus();
                        } catch (Exception e) { 
                            throw new DriverException(
                                "Unable to connect to PWI. Check that the application is running and connected to the dome." + Environment.NewLine +
                                "Additional details:" + Environment.NewLine +
                                e.Message + " (" + e.GetType() + ")");
                        }

                        if (!status.IsPwi4ConnectedToDome)
                        {
                            try
                            {
                                // Asks the server to connect, then polls every 100 ms for up to 5
                                // seconds; any exception in this block becomes the DriverException
                                // below. If the wait runs out with the flag still off, no error is
                                // raised here and the next steps still run.
                                _pwi4Comm.Request("/dome/connect");
                                Stopwatch sw = Stopwatch.StartNew();
                                while (sw.Elapsed < TimeSpan.FromSeconds(5) && !status.IsPwi4ConnectedToDome)
                                {
                                    System.Threading.Thread.Sleep(100);
                                    status = _pwi4Comm.GetDomeStatus();
                                }
                            }
                            catch (Exception)
                            {
                                throw new DriverException("Dome is not connected within PWI4. Please connect PWI4 to the dome before connecting through the ASCOM driver.");
                            }
                        }

                        // Same 5-second, 100 ms polling as above, for rotation; exceptions from
                        // these requests reach the caller unwrapped.
                        if (!status.IsRotationEnabled)
                        {
                            _pwi4Comm.Request("/dome/rotation/enable");
                            Stopwatch sw = Stopwatch.StartNew();
                            while (sw.Elapsed < TimeSpan.FromSeconds(5) && !status.IsRotationEnabled)
                            {
                                System.Threading.Thread.Sleep(100);
                                status = _pwi4Comm.GetDomeStatus();
                            }
                        }

                        // Turns on mount following, the same request the Slaved setter sends for
                        // true.
                        if (!status.IsFollowingMount)
                        {
                            _pwi4Comm.Request("/dome/rotation/follow");
                            Stopwatch sw = Stopwatch.StartNew();
                            while (sw.Elapsed < TimeSpan.FromSeconds(5) && !status.IsFollowingMount)
                            {
                                System.Threading.Thread.Sleep(100);
                                status = _pwi4Comm.GetDomeStatus();
                            }
                        }
                                   
                        // Reached only after all three steps; an exception before this point
                        // leaves the state as it was.
                        _connectionState = ConnectionState.Connected;
                    }
                    else
                    {
                        // Disconnecting sends no request, so the dome's state on the server is
                        // left as is.
                        _connectionState = ConnectionState.Disconnected;
                    }
                });
            }
        }

        public string Description
        {
            get
			{
				return _callLogger.LogCall (
                    delegate {
                        return driverDescription; 
                    });
			}
        }

        public string DriverInfo
        {
            get
            {
                return _callLogger.LogCall(
                    delegate {
                        Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                        string driverInfo = "Version: " + String.Format(CultureInfo.InvariantCulture, "{0}.{1}", version.Major, version.Minor);
                        return driverInfo;
                    });
            }
        }

        public string DriverVersion
        {
            get
            {
                return _callLogger.LogCall(
                    delegate {
                        Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                        string driverVersion = String.Format(CultureInfo.InvariantCulture, "{0}.{1}", version.Major, version.Minor);
                        return driverVersion;
                    });
            }
        }

        public short InterfaceVersion
        {
            get
            {
                return _callLogger.LogCall<short>(
                    delegate {
                        // set by the driver wizard
                        return 2;
                    });
            }
        }

        public string Name
        {
            get
            {
                return _callLogger.LogCall (
                    delegate {
                        return "PWI4 Dome";
                    });
            }
        }
        #endregion

        #region IDome Implementation
        public double Altitude
        {
            get
            {
                return _callLogger.LogCall(
                    delegate
                    {
                        // Reports the shutter position as the altitude with no conversion or range
                        // check; the server is queried whether or not Connected is true.
                        AscomDomeStatus status = _pwi4Comm.GetDomeStatus();
                        _log.Trace("Get Altitude Result -> {0}", status.ShutterPosition);
                        return status.ShutterPosition;
                    });
            }
        }

        public bool AtHome
        {
            get
            {
                return _callLogger.LogCall<bool>(
                    delegate
                    {
                        // The false argument marks the getter as the unsupported accessor; AtPark
                        // below does the same.
                        throw new PropertyNotImplementedException("AtHome", false);
                    });
            }
        }

        public bool AtPark
        {
            get
            {
                return _callLogger.LogCall<bool>(
                    delegate
                    {
                        throw new PropertyNotImplementedException("AtPark", false);
                    });
            }
        }

        public double Azimuth
        {
            get
            {
                return _callLogger.LogCall(
                    delegate
                    {
                        AscomDomeStatus status = _pwi4Comm.GetDomeStatus();
                        // Azimuth must be in [0, 360)
                        double modulus = EuclideanModulus(status.RotationAzimuth, 360);
                        _log.Trace("Get Azimuth Result -> {0}", modulus);
                        return modulus;
                    });
            }
        }

        /// <summary>
        /// Definition of an arbitrary [Euclidean modulus](https://en.wikipedia.org/wiki/Modulo_operation#Variants_of_the_definition)
        /// ignoring IEEE 754 semantics:
        /// - Returns NaN for NaN denominator (y).
        /// - Returns NaN for 0 denominator (y).
        /// This function will always return a value between 0 (inclusive)
        /// and y (exclusive).
        /// </summary>
        /// <param name="x">Numerator</param>
        /// <param name="y">Denominator</param>
        /// <returns>Euclidean modulus</returns>
        public static double EuclideanModulus(double x, double y)
        {
            // For positive y the C# % result keeps the sign of x, so a negative remainder is
            // shifted up by y: x = -30, y = 360 gives -30, then 330.
            if (y > 0) {
                double remainder = x % y; // Remainder has the same sign as x
                if (remainder < 0) {
                    return remainder + y;
                } else {
                    return remainder;
                }
            } else if (y < 0) {
                // Negative y mirrors the positive case: x = 30, y = -360 gives
                // -(EuclideanModulus(-30, 360)) = -330, so results lie in (y, 0].
                return (-1)*EuclideanModulus((-1)*x, (-1)*y);
            } else {
                // Reached for y = 0 and for NaN y, since both comparisons are false for NaN.
                return double.NaN;
            }
        }

        /// <summary>
        /// Only CanSetShutter and CanSlave report true, matching the members that send requests;
        /// each false flag pairs with a member that throws MethodNotImplementedException.
        /// </summary>
        public bool CanFindHome
        {
            get
            {
                return _callLogger.LogCall (
					delegate
					{
						return false;
					});
            }
        }

        public bool CanPark
        {
            get
            {
                return _callLogger.LogCall (
					delegate
					{
						return false;
					});
            }
        }

        public bool CanSetAltitude
        {
            get
            {
                return _callLogger.LogCall (
					delegate
					{
						return false;
					});
            }
        }

        public bool CanSetAzimuth
        {
            get
            {
                return _callLogger.LogCall (
					delegate
					{
						return false;
					});
            }
        }

        public bool CanSetPark
        {
            get
            {
                return _callLogger.LogCall (
					delegate
					{
						return false;
					});
            }
        }

        public bool CanSetShutter
        {
            get
            {
				return _callLogger.LogCall (
					delegate
					{
						return true;
					});
            }
        }

        public bool CanSlave
        {
            get
            {
                return _callLogger.LogCall (
					delegate
					{
						return true;
					});
            }
        }

        public bool CanSyncAzimuth
        {
            get
            {
                return _callLogger.LogCall (
					delegate
					{
						return false;
					});
            }
        }

        public ShutterState ShutterStatus
        {
            get
            {
                return _callLogger.LogCall(
					delegate
					{
                        AscomDomeStatus status = _pwi4Comm.GetDomeStatus();
                        // With no move pending, the server's closed or open flag is reported
                        // directly; if neither is set, control falls through to shutterError at
                        // the end.
                        if (movingState == null && status.IsShutterClosed)
                            return ShutterState.shutterClosed;
                        if (movingState == null && status.IsShutterOpen)
                            return ShutterState.shutterOpen;

                        if (movingState != null) {
                            // A pending move with the shutter disabled reports shutterError and
                            // leaves movingState set.
                            if (!status.IsShutterEnabled) 
                                return ShutterState.shutterError;
                            // Reaching the target clears movingState and disables the shutter, so
                            // a move ends only when a client reads this property; until then the
                            // pending shutterOpening or shutterClosing is returned below.
                            if (status.IsShutterOpen && movingState == ShutterState.shutterOpening) {
                                movingState = null;
                                if (status.IsShutterEnabled)
                                    _pwi4Comm.Request("/dome/shutter/disable");
                                return ShutterState.shutterOpen;
                            }
                            if (status.IsShutterClosed && movingState == ShutterState.shutterClosing) {
                                movingState = null;
                                if (status.IsShutterEnabled)
                                    _pwi4Comm.Request("/dome/shutter/disable");
                                return ShutterState.shutterClosed;
                            }
                            return (ShutterState)movingState;
                        }
                        return ShutterState.shutterError;
                    });
            }
        }

        public bool Slaved
        {
            get
            {
                return _callLogger.LogCall(
					delegate
					{
                        try {
                            // Any failure marks the connection lost, so IsConnected turns false
                            // and later CheckConnected calls throw until Connected is set true
                            // again.
                            bool slaved = _pwi4Comm.GetDomeStatus().IsFollowingMount;
                            _log.Trace("Get Slaved Result -> {0}", slaved);
                            return slaved;
                        } catch {
                            _connectionState = ConnectionState.LostConnection;
                            throw;
                        }
					});
            }
            set
            {
                _callLogger.LogCall(
					value,
					delegate
					{
                        // True resumes mount following; false sends the rotation stop request.
                        if (value)
                            _pwi4Comm.Request("/dome/rotation/follow");
                        else
                            _pwi4Comm.Request("/dome/rotation/stop");
                    });
            }
        }

        public bool Slewing
        {
            get
            {
                return _callLogger.LogCall(
					delegate
					{
                        AscomDomeStatus status = _pwi4Comm.GetDomeStatus();
                        // True while either the shutter or the dome rotation reports movement.
                        return status.IsShutterMoving || status.IsRotationMoving;
                    });
            }
        }

        public void AbortSlew()
        {
            _callLogger.LogCall(
				delegate
				{
					CheckConnected("AbortSlew()");
                    // Only the shutter is stopped and disabled, and its pending move is dropped so
                    // ShutterStatus reads PWI4's flags again. Dome rotation keeps moving.
                    _pwi4Comm.Request("/dome/shutter/stop");
                    _pwi4Comm.Request("/dome/shutter/disable");
                    movingState = null;
                });
        }

        public void CloseShutter()
        {
            _callLogger.LogCall(
				delegate
				{
					CheckConnected("CloseShutter()");
                    // If the shutter is already closed the method returns at once and movingState
                    // is left untouched.
                    AscomDomeStatus status = _pwi4Comm.GetDomeStatus();
                    if (status.IsShutterClosed) {
                        return;
                    }
                    // The shutter is enabled before a move is requested; status is then polled
                    // back to back, with no sleep, for up to 5 seconds, and a still-disabled
                    // shutter raises DriverException before any move starts.
                    _pwi4Comm.Request("/dome/shutter/enable");
                    status = _pwi4Comm.GetDomeStatus();
                    Stopwatch sw = Stopwatch.StartNew();
                    do {
                        if (status.IsShutterEnabled)
                            break;
                        status = _pwi4Comm.GetDomeStatus();
                    } while (sw.ElapsedMilliseconds < 5000);
                    if (!status.IsShutterEnabled) {
                        throw new ASCOM.DriverException("Dome shutter could not be enabled");
                    }

                    // Set before the request so a ShutterStatus read during the move reports
                    // shutterClosing instead of the server's open flag.
                    movingState = ShutterState.shutterClosing;
                    _pwi4Comm.Request("/dome/shutter/close");
                    status = _pwi4Comm.GetDomeStatus();
                    // Waits up to one second for the open flag to clear, then returns either way;
                    // the move is finished later, when ShutterStatus sees the closed flag.
                    sw = Stopwatch.StartNew();
                    do {
                        if (!status.IsShutterOpen)
                            break;
                        status = _pwi4Comm.GetDomeStatus();
                    } while (sw.ElapsedMilliseconds < 1000);
                });
        }

        public void FindHome()
        {
            _callLogger.LogCall(
				delegate
				{
					throw new MethodNotImplementedException("FindHome");
				});
        }

        public void OpenShutter()
        {
            _callLogger.LogCall(
				delegate
				{
					CheckConnected("OpenShutter()");
                    // Mirrors CloseShutter: returns at once if already open, otherwise enables the
                    // shutter with the same 5-second wait and error.
                    AscomDomeStatus status = _pwi4Comm.GetDomeStatus();
                    if (status.IsShutterOpen) {
                        return;
                    }
                    _pwi4Comm.Request("/dome/shutter/enable");
                    status = _pwi4Comm.GetDomeStatus();
                    Stopwatch sw = Stopwatch.StartNew();
                    do {
                        if (status.IsShutterEnabled)
                            break;
                        status = _pwi4Comm.GetDomeStatus();
                    } while (sw.ElapsedMilliseconds < 5000);
                    if (!status.IsShutterEnabled) {
                        throw new ASCOM.DriverException("Dome shutter could not be enabled");
                    }

                    // Set before the request so ShutterStatus reports shutterOpening instead of
                    // the server's closed flag while the move runs.
                    movingState = ShutterState.shutterOpening;
                    _pwi4Comm.Request("/dome/shutter/open");
                    status = _pwi4Comm.GetDomeStatus();
                    // Waits up to one second for the closed flag to clear; ShutterStatus completes
                    // the move later, when it sees the open flag.
                    sw = Stopwatch.StartNew();
                    do {
                        if (!status.IsShutterClosed)
                            break;
                        status = _pwi4Comm.GetDomeStatus();
                    } while (sw.ElapsedMilliseconds < 1000);
                });
        }

        public void Park()
        {
            _callLogger.LogCall(
				delegate
				{
					throw new MethodNotImplementedException("Park");
				});
        }

        public void SetPark()
        {
            _callLogger.LogCall(
				delegate
				{
					throw new MethodNotImplementedException("SetPark");
				});
        }

        public void SlewToAltitude(double altitude)
        {
            _callLogger.LogCall(
				altitude,
				delegate
				{
					throw new MethodNotImplementedException("SlewToAltitude");
				});
        }

        public void SlewToAzimuth(double azimuth)
        {
            _callLogger.LogCall(
				azimuth,
				delegate
				{
					throw new MethodNotImplementedException("SlewToAzimuth");
				});
        }

        public void SyncToAzimuth(double azimuth)
        {
            _callLogger.LogCall(
				azimuth,
				delegate
				{
					throw new MethodNotImplementedException("SyncToAzimuth");
				});
        }

        #endregion

        #region Private properties and methods

        /// <summary>
        /// Returns true if there is a valid connection to the driver hardware
        /// </summary>
        private bool IsConnected
        {
            get
            {
                return _connectionState == ConnectionState.Connected;
            }
        }

        /// <summary>
        /// Use this function to throw an exception if we aren't connected to the hardware
        /// </summary>
        /// <param name="name"></param>
        private void CheckConnected(string name)
        {
            if (!IsConnected) {
                throw new NotConnectedException($"Must be connected in order to access {name}");
            }
        }

        /// <summary>
        /// Read the device configuration from the persistence profile
        /// </summary>
        internal void ReadConfig()
        {
            // Loads AscomDome.cfg from the settings directory and keeps _config, which WriteConfig
            // later saves into. The stored level must match a case label exactly, case included,
            // so a missing or unknown value such as "trace" falls back to Info.
            _config = new Configuration("AscomDome.cfg");
            _config.DefaultDirectory = Paths.Pwi4.Settings;
            _config.Load();
            const string defaultLoggerLevel = "Info";
            string s = _config.Get("LoggerLevel", defaultLoggerLevel);
            switch (s) {
                case "Trace":
                    _log.LoggerLevel = LoggerLevel.Trace;
                    break;
                case "Debug":
                    _log.LoggerLevel = LoggerLevel.Debug;
                    break;
                case "Info":
                    _log.LoggerLevel = LoggerLevel.Info;
                    break;
                case "Warning":
                    _log.LoggerLevel = LoggerLevel.Warning;
                    break;
                case "Error":
                    _log.LoggerLevel = LoggerLevel.Error;
                    break;
                default:
                    _log.LoggerLevel = LoggerLevel.Info;
                    break;
            }
        }

        /// <summary>
        /// Write the device configuration to the  persistence profile
        /// </summary>
        internal void WriteConfig()
        {
            // Enum names written here, such as "Debug", are the same strings ReadConfig's switch
            // matches, so the level round-trips.
            _config.Set("LoggerLevel", _log.LoggerLevel.ToString());
            try {
                _config.Save();
            } catch (Exception e) {
                // A failed save is only logged; the level already set on _log still applies for
                // this session.
                _log.Error("Error saving configuration to " + System.IO.Path.Combine(_config.DefaultDirectory, _config.DefaultFilename) + ": " + e);
            }
        }

        private static string driverDescription = "ASCOM Dome Driver for PWI4.";
        #endregion
    }
}

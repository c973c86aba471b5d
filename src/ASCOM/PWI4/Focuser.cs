using System;
using System.Collections;
using System.Runtime.InteropServices;
using ASCOM;
using ASCOM.DeviceInterface;
using ASCOM.Utilities;
using ASCOM.PWI4;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics;
using System.Windows.Forms;
using System.Reflection;

namespace ASCOM.PWI4
{
    /// <summary>
    /// ASCOM Focuser Driver for PWI4.
    /// </summary>
    [Guid("f00c6310-3126-4ed2-b499-af36b55e7a5c")]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("ASCOM.PWI4.Focuser")]
    [ComVisible(true)]
    public class Focuser : IFocuserV2
    {
        /// <summary>
        /// Identifies the driver to the ASCOM Profile and Chooser. It must match the ProgId
        /// attribute above.
        /// </summary>
        internal const string DriverID = "ASCOM.PWI4.Focuser";

        /// <summary>
        /// Driver description that displays in the ASCOM Chooser.
        /// </summary>
        private static string driverDescription = "ASCOM Focuser Driver for PWI4.";

        /// <summary>
        /// The Server URL fragment.
        /// </summary>
        protected virtual string ServerUrlBase { get { return "http://localhost:8220/"; } }


        /// <summary>
        /// Dispose sets this to null, so code that runs after Dispose must not assume it is set.
        /// </summary>
        private Logger _log;
        private CallLogger _callLogger;
        private PWLib.Config.Configuration _config;
        private Pwi4Comm _pwi4Comm;
        private ConnectionState _connectionState;

        /// <summary>
        /// Holds the last target sent by Move. It starts far outside the 0..30000 step range, so
        /// Position never snaps to it before the first Move.
        /// </summary>
        private int _lastMoveTarget = -999999;

        /// <summary>
        /// Initializes a new instance of the <see cref="Focuser"/> class.
        /// Must be public for COM registration.
        /// </summary>
        public Focuser()
        {
            _log = new Logger("ASCOM Focuser Log");
            _log.LoggerLevel = LoggerLevel.Info;

            _log.Info("Initializing Focuser driver");

            try
            {
                // Starts Disconnected. Only the Connected setter moves the state to Connected.
                _connectionState = ConnectionState.Disconnected;

                _pwi4Comm = new Pwi4Comm(_log);
                // ServerUrlBase is virtual and is read inside the constructor. An override
                // therefore runs before a derived class's constructor body, and must not depend on
                // fields set there.
                _pwi4Comm.ServerUrlBase = ServerUrlBase;

                Process proc = Process.GetCurrentProcess();
                string procName = proc.MainModule.FileName;
                _log.Info("Client process: {0}", procName);

                _callLogger = new CallLogger(_log);

                // Runs after the logger exists. This replaces the Info default with the saved
                // level.
                ReadConfig();
            }
            catch (Exception ex)
            {
                // Any failure here is logged and rethrown, so creating the COM object fails
                // instead of giving a half-built driver.
                _log.Error("Error initializing driver: " + ex);
                throw;
            }
        }

        ~Focuser()
        {
            // Dispose nulls _log, so after Dispose this call throws NullReferenceException, which
            // is caught below.
            try
            {
                _log.Info("Finalized");
            }
            catch (NullReferenceException)
            {
                // The log may already have been disposed.
            }

            Console.WriteLine("Finalized");
        }


        /// <summary>
        /// Displays the Setup Dialog form.
        /// If the user clicks the OK button to dismiss the form, then
        /// the new settings are saved, otherwise the old values are reloaded.
        /// THIS IS THE ONLY PLACE WHERE SHOWING USER INTERFACE IS ALLOWED!
        /// </summary>
        public void SetupDialog()
        {
            _callLogger.LogCall(() =>
            {
                using (AscomFocuserSetupDialog form = new AscomFocuserSetupDialog())
                {
                    form.LoggerLevel = _log.LoggerLevel;
                    form.TopMost = true;
                    var result = form.ShowDialog();

                    // Cancel or close leaves the current level unchanged, and nothing is written.
                    if (result != System.Windows.Forms.DialogResult.OK)
                    {
                        return;
                    }

                    // The new level takes effect for this session even if WriteConfig then fails
                    // to save.
                    _log.LoggerLevel = form.LoggerLevel;
                    WriteConfig();
                }
            });
        }

        #region IFocuser Implementation

        /// <summary>
        /// Returns the list of action names supported by this driver.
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

        /// <summary>
        /// Invokes the specified device-specific action.
        /// </summary>
        /// <param name="actionName">A well known name that identifies the action to be executed.</param>
        /// <param name="actionParameters">List of required parameters or an <see cref="String.Empty">See Namespace ASCOM.Common.DeviceInterfaces.SpecialExtensions.Empty</see> if none are required.</param>
        /// <returns>A string response. The meaning of returned strings is set by the driver author.</returns>
        public string Action(string actionName, string actionParameters)
        {
            return _callLogger.LogCall<string>(actionName, actionParameters, () =>
           {
               throw new ActionNotImplementedException("Action " + actionName + " is not implemented by this driver");
           });
        }

        /// <summary>
        /// Transmits an arbitrary string to the device and does not wait for a response.
        /// </summary>
        /// <param name="command">The literal command string to be transmitted.</param>
        /// <param name="raw">
        /// If <c>true</c>, the command is transmitted 'as-is'.
        /// If <c>false</c>, then protocol framing characters may be added prior to transmission.
        /// </param>
        public void CommandBlind(string command, bool raw)
        {
            _callLogger.LogCall(command, raw, () =>
            {
                CheckConnected("CommandBlind");
                throw new MethodNotImplementedException("CommandBlind");
            });
        }

        /// <summary>
        /// Transmits an arbitrary string to the device and waits for a boolean response.
        /// </summary>
        /// <param name="command">The literal command string to be transmitted.</param>
        /// <param name="raw">
        /// If <c>true</c>, the command is transmitted 'as-is'.
        /// If <c>false</c>, then protocol framing characters may be added prior to transmission.
        /// </param>
        /// <returns>Returns the interpreted boolean response received from the device.</returns>
        public bool CommandBool(string command, bool raw)
        {
            return _callLogger.LogCall<bool>(command, raw, () =>
            {
                CheckConnected("CommandBool");
                throw new MethodNotImplementedException("CommandBool");
            });
        }

        /// <summary>
        /// Transmits an arbitrary string to the device and waits for a string response.
        /// </summary>
        /// <param name="command">The literal command string to be transmitted.</param>
        /// <param name="raw">
        /// If <c>true</c>, the command is transmitted 'as-is'.
        /// If <c>false</c>, then protocol framing characters may be added prior to transmission.
        /// </param>
        /// <returns>Returns the string response received from the device.</returns>
        public string CommandString(string command, bool raw)
        {
            return _callLogger.LogCall<string>(command, raw, () =>
            {
                CheckConnected("CommandString");
                throw new MethodNotImplementedException("CommandString");
            });
        }

        /// <summary>
        /// Deterministically release both managed and unmanaged resources that are used by this class.
        /// </summary>
        /// <remarks>
        /// Do not call this method from the Dispose method in your driver class.
        ///
        /// This is because this hosting assembly may be used in both COM (local) and COM+ (out of process) environments.
        /// If you were to call this Dispose() method in a COM+ environment, then COM clients that use this driver's managed assembly
        /// would inadvertently release <i>all</i> client resources.
        /// Do not call this method regardless of the setting of the System.EnterpriseServices.JustInTimeActivation property on your driver class.
        /// </remarks>
        public void Dispose()
        {
            Console.WriteLine("Dispose()");

            if (_log != null)
            {
                _log.Info("Dispose(): Closing log");
                Console.WriteLine("Disposing log");
                _log.Dispose();
                _log = null;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the specified hardware device is connected to PWI4.
        /// </summary>
        /// <value><c>true</c> if connected to the hardware; otherwise, <c>false</c>.</value>
        public bool Connected
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    return IsConnected;
                });
            }

            set
            {
                _callLogger.LogCall(value, () =>
                {
                    // Setting the current value again is a no-op, so PWI4 is not queried. From
                    // LostConnection, setting false also returns here and the state stays
                    // LostConnection.
                    if (value == IsConnected)
                    {
                        return;
                    }

                    if (value == true)
                    {
                        AscomFocuserStatus focuserStatus;
                        try
                        {
                            // A failed status query is wrapped in a DriverException. The state is
                            // left as it was, so the client can retry.
                            focuserStatus = _pwi4Comm.GetFocuserStatus();
                        }
                        catch (Exception ex)
                        {
                            string errorMsg = "Unable to connect to PWI. Check that the application is running and connected to the focuser."
                                + Environment.NewLine + "Additional details:" + Environment.NewLine
                                + ex.Message + " (" + ex.GetType() + ")";
                            throw new DriverException(errorMsg);
                        }

                        if (!focuserStatus.IsPwi4ConnectedToFocuser)
                        {
                            throw new DriverException("Focuser is not connected within PWI4. Please connect PWI4 to the focuser before connecting through the ASCOM driver.");
                        }

                        // The focuser is enabled before the state is marked Connected. If the
                        // enable request throws, the driver stays disconnected.
                        if (!focuserStatus.IsEnabled)
                        {
                            _pwi4Comm.Request("/focuser/enable");
                        }

                        _connectionState = ConnectionState.Connected;
                    }
                    else
                    {
                        // Only the local state changes. Nothing is sent to PWI4 on disconnect.
                        _connectionState = ConnectionState.Disconnected;
                    }
                });
            }
        }

        /// <summary>
        /// Returns a description of the device, such as manufacturer and modelnumber. Any ASCII characters may be used.
        /// </summary>
        /// <value>The description.</value>
        public string Description
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    return driverDescription;
                });
            }
        }

        /// <summary>
        /// Descriptive and version information about this ASCOM driver.
        /// </summary>
        public string DriverInfo
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    Version driverVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                    string driverInfo = "Version: " + String.Format(CultureInfo.InvariantCulture, "{0}.{1}", driverVersion.Major, driverVersion.Minor);
                    return driverInfo;
                });
            }
        }

        /// <summary>
        /// A string containing only the major and minor version of the driver.
        /// </summary>
        public string DriverVersion
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    Version driverVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                    string driverVer = String.Format(CultureInfo.InvariantCulture, "{0}.{1}", driverVersion.Major, driverVersion.Minor);
                    return driverVer;
                });
            }
        }

        /// <summary>
        /// The interface version number that this device supports.
        /// </summary>
        public short InterfaceVersion
        {
            get
            {
                return _callLogger.LogCall<short>(() =>
                {
                    // Reports 2, matching IFocuserV2.
                    return 2;
                });
            }
        }

        /// <summary>
        /// The short name of the driver, for display purposes
        /// </summary>
        public string Name
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    return "PWI4 Focuser";
                });
            }
        }

        /// <summary>
        /// True if this focuser is capable of absolute position; that is, being commanded to a specific step location.
        /// </summary>
        public bool Absolute
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    return true;
                });
            }
        }

        /// <summary>
        /// Immediately stop any focuser motion due to a previous Move method call.
        /// </summary>
        public void Halt()
        {
            _callLogger.LogCall(() =>
            {
                CheckConnected("Halt()");
                try
                {
                    _pwi4Comm.Request("/focuser/stop");
                }
                catch
                {
                    // Any failure marks the connection lost. Later calls then throw
                    // NotConnectedException until the client sets Connected to true again, which
                    // re-probes PWI4.
                    _connectionState = ConnectionState.LostConnection;
                    throw;
                }
            });
        }

        /// <summary>
        /// True if the focuser is currently moving to a new position. False if the focuser is stationary.
        /// </summary>
        public bool IsMoving
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    CheckConnected("IsMoving");
                    try
                    {
                        AscomFocuserStatus focuserStatus = _pwi4Comm.GetFocuserStatus();
                        return focuserStatus.IsMoving;
                    }
                    catch
                    {
                        _connectionState = ConnectionState.LostConnection;
                        throw;
                    }
                });
            }
        }

        /// <summary>
        /// Sets or Gets whether the PWI4 is linked/connected.  Maps to Connected.
        /// </summary>
        public bool Link
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    // Link is a pure alias. Both getting and setting go through Connected,
                    // including its probing and errors.
                    return Connected;
                });
            }

            set
            {
                _callLogger.LogCall(value, () =>
                {
                    Connected = value;
                });
            }
        }

        /// <summary>
        /// Maximum increment size allowed by the focuser; i.e. the maximum number of steps allowed in one move operation.
        /// </summary>
        public int MaxIncrement
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    CheckConnected("MaxIncrement");
                    // Equal to MaxStep, so a single move may span the whole range from 0 to 30000.
                    return 30000;
                });
            }
        }

        /// <summary>
        /// Maximum step position permitted.
        /// </summary>
        public int MaxStep
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    CheckConnected("MaxStep");
                    return 30000;
                });
            }
        }

        /// <summary>
        /// Move the focuser to its new position.
        /// </summary>
        /// <param name="Position">Step distance or absolute position, depending on the value of the Absolute property.</param>
        public void Move(int Position)
        {
            _callLogger.LogCall(Position, () =>
            {
                CheckConnected("Move()");
                // The request is sent before the target is recorded. If it throws, _lastMoveTarget
                // keeps the previous target.
                _pwi4Comm.Request("/focuser/goto?target=" + Position.ToString());
                _lastMoveTarget = Position;

                // ASCOM interface specification says that IsMoving
                // must be set immediately after we return.

                Stopwatch watch = Stopwatch.StartNew();
                // Polls for up to 1 s and stops as soon as motion is seen. A move that ends, or
                // never starts, within that time keeps the loop running for the full second. If
                // IsMoving throws, the state becomes LostConnection and the exception leaves Move.
                do
                {
                    if (IsMoving)
                    {
                        break;
                    }
                } while (watch.ElapsedMilliseconds < 1000);
            });
        }

        /// <summary>
        /// Current focuser position, in steps.
        /// </summary>
        public int Position
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    CheckConnected("Position");
                    try
                    {
                        double position = _pwi4Comm.GetFocuserStatus().Position;
                        int intPosition = PWLib.Maths.MathUtil.RoundInt(position);

                        // Avoid the case where the position reported by PWI4 has not been completely
                        // updated, but has started to slightly change, and we would then report an
                        // inconsistent position that the 'Move' method was used for.
                        if (Math.Abs(intPosition - _lastMoveTarget) <= 2)
                        {
                            _log.Trace("Reporting position = {0}, but is actually {1:0.000}", _lastMoveTarget, position);
                            intPosition = _lastMoveTarget;
                        }

                        _log.Trace("Get Position Result -> {0}", intPosition);
                        return intPosition;
                    }
                    catch
                    {
                        _connectionState = ConnectionState.LostConnection;
                        throw;
                    }
                });
            }
        }

        /// <summary>
        /// Step size (microns) for the focuser.
        /// </summary>
        public double StepSize
        {
            get
            {
                return _callLogger.LogCall<double>(() =>
                {
                    CheckConnected("StepSize");
                    // Reports 1 micron per step, so the step positions reported here are also in
                    // microns.
                    return 1;
                });
            }
        }

        /// <summary>
        /// Gets or sets if focuser has temperature compensation turned on.
        /// </summary>
        public bool TempComp
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    // Answers without a connection check. The setter throws whatever value is
                    // given.
                    return false;
                });
            }

            set
            {
                _callLogger.LogCall(value, () =>
                {
                    throw new PropertyNotImplementedException("TempComp", false);
                });
            }
        }

        /// <summary>
        /// True if focuser has temperature compensation available.
        /// </summary>
        public bool TempCompAvailable
        {
            get
            {
                return _callLogger.LogCall(() =>
                {
                    return false;
                });
            }
        }

        /// <summary>
        /// Current ambient temperature as measured by the focuser.
        /// </summary>
        public double Temperature
        {
            get
            {
                return _callLogger.LogCall<double>(() =>
                {
                    throw new PropertyNotImplementedException("Temperature", false);
                });
            }
        }

        #endregion

        #region Private properties and methods

        /// <summary>
        /// Returns true if there is a valid connection to the driver hardware and the hub.
        /// </summary>
        private bool IsConnected
        {
            get
            {
                // LostConnection and Disconnected both count as not connected.
                return _connectionState == ConnectionState.Connected;
            }
        }

        /// <summary>
        /// Use this function to throw an exception if we aren't connected to the hardware
        /// </summary>
        /// <param name="name">If not connected, we should throw an informative exception.</param>
        private void CheckConnected(string name)
        {
            if (!IsConnected)
            {
                throw new NotConnectedException("Must be connected in order to access " + name);
            }
        }

        /// <summary>
        /// Read the device configuration from the PWI4 Profile 
        /// </summary>
        internal void ReadConfig()
        {
            _config = new PWLib.Config.Configuration("AscomFocuser.cfg");
            _config.DefaultDirectory = PWLib.Paths.Pwi4.Settings;
            _config.Load();

            string defaultLevel = LoggerLevel.Info.ToString();

            // A missing entry gives "Info". The match is case-sensitive against the names
            // WriteConfig stores via ToString. Any other text also falls back to Info.
            string sLevel = _config.Get("LoggerLevel", defaultLevel);
            switch (sLevel)
            {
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
        /// Write the device configuration to the  PWI4 Profile
        /// </summary>
        internal void WriteConfig()
        {
            // Stored as the enum name, which ReadConfig parses back.
            _config.Set("LoggerLevel", _log.LoggerLevel.ToString());

            try
            {
                _config.Save();
            }
            catch (Exception ex)
            {
                // Save errors are logged only, not thrown, so the caller and SetupDialog carry on.
                _log.Error("Error saving configuration to " +
                    System.IO.Path.Combine(_config.DefaultDirectory, _config.DefaultFilename) +
                    ": " + ex);
            }
        }


        #endregion
    }
}

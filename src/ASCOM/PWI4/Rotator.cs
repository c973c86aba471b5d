/*
 * Exposes the server's rotator to COM clients as an ASCOM IRotatorV2 driver, sending HTTP requests
 * through Pwi4Comm. Every public member runs its body inside _callLogger.LogCall, so each call,
 * its arguments, its result and any exception are logged. Setting Connected to true reads the
 * status once and requires the rotator to be attached. After that, a failed Halt, IsMoving or
 * Position marks the connection lost, and checked members throw until Connected is set to true
 * again. Reverse flips the sign of every angle sent and read. The log level comes from a config
 * file at construction and is saved after the setup dialog closes with OK.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using ASCOM;
using ASCOM.DeviceInterface;
using ASCOM.Utilities;

using System.Globalization;
using PWLib.Apps;
using PWLib.Config;
using PWLib.Maths;
using System.IO;
using System.Diagnostics;
using PWLib;

namespace ASCOM.PWI4
{
    /// <summary>
    /// ASCOM Rotator driver for PWI4. This driver connects to the PWI4 HTTP REST server for rotator control. 
    /// The server is expected to be running on localhost:8220.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <h3>API reference</h3>
    /// Refer to the PWI4 user manual for details on the HTTP REST API endpoints.
    /// </para>
    /// </remarks>
    [ComVisible(true)]
    [Guid("09df698b-7e4c-40a0-bfd2-dac9766a3378")]
    [ProgId(DriverID)]
    [ClassInterface(ClassInterfaceType.None)]
    public class Rotator : IRotatorV2
    {
        /// <summary>
        /// Also used as the COM ProgId through the attribute on this class.
        /// </summary>
        internal const string DriverID = "ASCOM.PWI4.Rotator";
        private static string driverDescription = "ASCOM Rotator Driver for PWI4.";
        /// <summary>
        /// Dispose disposes this logger, but _callLogger keeps the same instance. Calls made after
        /// Dispose still run, and the Logger skips their file writes because its writer is then
        /// null.
        /// </summary>
        private Logger _log;
        private CallLogger _callLogger;

        private Configuration _config;

        /// <summary>
        /// The constructor copies this into the comm object once. Request paths are appended to it
        /// without their leading slash.
        /// </summary>
        protected virtual string ServerUrlBase
        {
            get
            {
                return "http://localhost:8220/";
            }
        }

        private Pwi4Comm _pwi4Comm;

        /// <summary>
        /// Disconnected, Connected or LostConnection; only Connected counts as connected.
        /// </summary>
        private ConnectionState _connectionState;

        /// <summary>
        /// The angle last passed to MoveAbsolute, as given and before any reversal; it is 0 until
        /// then.
        /// </summary>
        private float _lastTargetPositionDegs = 0.0F;

        /// <summary>
        /// Initializes a new instance of the <see cref="Rotator"/> class.
        /// Must be public for COM registration.
        /// </summary>
        public Rotator()
        {
            _log = new Logger("ASCOM Rotator Log");
            // Info is set first so the constructor's own messages are written; ReadConfig then
            // replaces the level with the saved one.
            _log.LoggerLevel = LoggerLevel.Info;
            _log.Info("Initializing Rotator driver");

            try
            {
                _connectionState = ConnectionState.Disconnected;

                _pwi4Comm = new Pwi4Comm(_log);
                _pwi4Comm.ServerUrlBase = ServerUrlBase;

                // A failure anywhere in this block is logged and rethrown, so the COM object is
                // never created.
                System.Diagnostics.Process currentProcess = System.Diagnostics.Process.GetCurrentProcess();
                string processPath = currentProcess.MainModule.FileName;
                _log.Info("Client process: {0}", processPath);

                _callLogger = new CallLogger(_log);

                ReadConfig();
            }
            catch (Exception e)
            {
                _log.Error("Error initializing driver: " + e);
                throw;
            }
        }

        #region Common properties and methods.

        /// <summary>
        /// Displays the Setup Dialog form.
        /// If the user clicks the OK button to dismiss the form, then
        /// the new settings are saved, otherwise the old values are reloaded.
        /// THIS IS THE ONLY PLACE WHERE SHOWING USER INTERFACE IS ALLOWED!
        /// </summary>
        public void SetupDialog()
        {
            // The dialog starts at the current level. Cancel returns from the lambda with neither
            // the level nor the file changed, and OK applies the chosen level and saves it.
            // TopMost keeps the dialog above the client application's windows.
            _callLogger.LogCall(() =>
            {
                using (AscomRotatorSetupDialog dialog = new AscomRotatorSetupDialog())
                {
                    dialog.LoggerLevel = _log.LoggerLevel;
                    dialog.TopMost = true;
                    if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) {
                        return;
                    }

                    _log.LoggerLevel = dialog.LoggerLevel;
                    WriteConfig();
                }
            });
        }
        
        public ArrayList SupportedActions
        {
            get
            {
                return _callLogger.LogCall<ArrayList>(() =>
                {
                    return new ArrayList();
                });
            }
        }

        public string Action(string actionName, string actionParameters)
        {
            // Both arguments are logged before the exception is thrown. LogCall logs it as an
            // error and rethrows it to the client.
            return _callLogger.LogCall<string>(actionName, actionParameters, () =>
            {
                throw new ASCOM.ActionNotImplementedException("Action " + actionName + " is not implemented by this driver");
            });
        }

        public void CommandBlind(string command, bool raw)
        {
            // raw is logged as True or False, next to the quoted command.
            _callLogger.LogCall(command, raw, () =>
            {
                throw new ASCOM.MethodNotImplementedException("CommandBlind");
            });
        }

        public bool CommandBool(string command, bool raw)
        {
            return _callLogger.LogCall<bool>(command, raw, () =>
            {
                throw new ASCOM.MethodNotImplementedException("CommandBool");
            });
        }

        public string CommandString(string command, bool raw)
        {
            return _callLogger.LogCall<string>(command, raw, () =>
            {
                throw new ASCOM.MethodNotImplementedException("CommandString");
            });
        }

        public void Dispose()
        {
            // A second call does nothing, because _log is null by then.
            if (_log != null)
            {
                _log.Info("Dispose(): Closing log");
                _log.Dispose();
                _log = null;
            }
        }

        public bool Connected
        {
            get
            {
                return _callLogger.LogCall<bool>(() =>
                {
                    return IsConnected;
                });
            }
            set
            {
                _callLogger.LogCall(value, () =>
                {
                    // Setting the current value again does nothing, so a connected driver is not
                    // probed again. After a lost connection IsConnected is false, so setting true
                    // probes again.
                    if (value == IsConnected)
                    {
                        // Do nothing.
                    }
                    else if (value == true)
                    {
                        AscomRotatorStatus status;
                        try
                        {
                            // Any failure, such as a timeout or a parse error, is rethrown as a
                            // DriverException that includes the inner message and the exception
                            // type.
                            status = _pwi4Comm.GetRotatorStatus();
                        }
                        catch(System.Exception e)
                        {
                            throw new DriverException("Unable to connect to PWI4. Check that the application is running and is connected to the rotator." + Environment.NewLine + 
                                "Additional details:" + Environment.NewLine +
                                e.Message + " (" + e.GetType() + ")");
                        }

                        // The server answered but reports no rotator attached, so the driver stays
                        // disconnected.
                        if (!status.IsPwi4ConnectedToRotator)
                        {
                            throw new DriverException("Rotator is not connected within PWI4. Please connect PWI4 to the rotator before connecting through the ASCOM driver.");
                        }

                        _connectionState = ConnectionState.Connected;
                    }
                    else
                    {
                        // Disconnecting sends nothing to the server.
                        _connectionState = ConnectionState.Disconnected;
                    }
                });
            }
        }

        public string Description
        {
            get
            {
                return _callLogger.LogCall<string>(() =>
                {
                    return driverDescription;
                });
            }
        }

        public string DriverInfo
        {
            get
            {
                return _callLogger.LogCall<string>(() =>
                {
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
                return _callLogger.LogCall<string>(() =>
                {
                    Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                    string driverInfo = String.Format(CultureInfo.InvariantCulture, "{0}.{1}", version.Major, version.Minor);
                    return driverInfo;
                });
            }
        }

        /// <summary>
        /// The interface version number that this device supports. 
        /// Should return 2 for this interface version.
        /// </summary>
        public short InterfaceVersion
        {
            get
            {
                return _callLogger.LogCall<short>(() =>
                {
                    // Version 2 matches IRotatorV2.
                    return 2;
                });
            }
        }

        public string Name
        {
            get
            {
                return _callLogger.LogCall<string>(() =>
                {
                    return "PWI4 Rotator";
                });
            }
        }

        #endregion

        #region IRotator Implementation
        public bool CanReverse
        {
            get
            {
                return _callLogger.LogCall<bool>(() =>
                {
                    // Reverse is a local setting and needs no connection.
                    return true;
                });
            }
        }

        public void Halt()
        {
            _callLogger.LogCall(() =>
            {
                CheckConnected("Halt()");

                try
                {
                    _pwi4Comm.Request("/rotator/stop");
                }
                catch
                {
                    // Any failure marks the connection lost, so later checked calls throw
                    // NotConnectedException until the client connects again.
                    _connectionState = ConnectionState.LostConnection;
                    throw;
                }
            });
        }

        public bool IsMoving
        {
            get
            {
                return _callLogger.LogCall<bool>(() =>
                {
                    CheckConnected("IsMoving");

                    try
                    {
                        AscomRotatorStatus status = _pwi4Comm.GetRotatorStatus();
                        return status.IsSlewing;
                    }
                    catch
                    {
                        _connectionState = ConnectionState.LostConnection;
                        throw;
                    }
                });
            }
        }

        public void Move(float offsetDegs)
        {
            _callLogger.LogCall(offsetDegs, () =>
            {
                CheckConnected("Move()");

                // The offset sent is relative and sign-flipped when reversed: Move(10) with
                // Reverse set sends -10. A failed request here does not change the connection
                // state.
                _pwi4Comm.Request("/rotator/offset?degs=" + StringUtil.FormatDoubleStrict(ReverseSign * offsetDegs));

                // As per ASCOM Rotator guidance, wait for IsMoving to be true. 
                Stopwatch stopwatch = Stopwatch.StartNew();
                // Polls IsMoving for up to 1 s. Each poll fetches the status and logs a call, and
                // a poll failure marks the connection lost and leaves Move with its exception. If
                // motion never shows within the second, Move returns without error.
                do
                {
                    if (IsMoving)
                    {
                        break;
                    }
                } while (stopwatch.ElapsedMilliseconds < 1000);
            });
        }

        public void MoveAbsolute(float targetDegs)
        {
            _callLogger.LogCall(targetDegs, () =>
            {
                CheckConnected("MoveAbsolute()");

                _pwi4Comm.Request("/rotator/goto_field?degs=" + StringUtil.FormatDoubleStrict(ReverseSign * targetDegs));

                // Stored only after the request succeeds, and kept as given, not reversed.
                _lastTargetPositionDegs = targetDegs;

                // As per ASCOM Rotator guidance, wait for IsMoving to be true. 
                Stopwatch stopwatch = Stopwatch.StartNew();
                do
                {
                    if (IsMoving)
                    {
                        break;
                    }
                } while (stopwatch.ElapsedMilliseconds < 1000);
            });
        }

        public float Position
        {
            get
            {
                return _callLogger.LogCall<float>(() =>
                {
                    CheckConnected("Position");

                    try
                    {
                        AscomRotatorStatus status = _pwi4Comm.GetRotatorStatus();

                        // The sign flip comes before Rerange, which is given the bounds 0 and
                        // RotatorRange (360).
                        double position = ReverseSign * status.FieldAngleDegs;
                        position = MathUtil.Rerange(position, 0.0, ASCOM.PWI4.Constants.RotatorRange);
                        return (float)position;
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
        /// Kept in memory only: WriteConfig does not save it, so each new instance starts
        /// unreversed.
        /// </summary>
        private bool _reverse = false;
        public bool Reverse
        {
            get
            {
                return _callLogger.LogCall<bool>(() =>
                {
                    return _reverse;
                });
            }
            set
            {
                _callLogger.LogCall(value, () =>
                {
                    _reverse = value;
                });
            }
        }

        public float StepSize
        {
            get
            {
                return _callLogger.LogCall<float>(() =>
                {
                    // Needs a connection, and returns one arcsecond, 1/3600 of a degree or about
                    // 0.000278.
                    CheckConnected("StepSize");
                    // 1 arcsecond.
                    return (float)(Constants.DegreesPerArcSecond);
                });
            }
        }

        public float TargetPosition
        {
            get
            {
                return _callLogger.LogCall<float>(() =>
                {
                    // No connection is required. This stays at 0 until the first MoveAbsolute, and
                    // Move does not change it.
                    return _lastTargetPositionDegs;
                });
            }
        }

        #endregion

        #region Private properties and methods

        /// <summary>
        /// Returns true if there is a valid connection to the driver hardware.
        /// </summary>
        private bool IsConnected
        {
            get
            {
                // Disconnected and LostConnection both read as not connected.
                return _connectionState == ConnectionState.Connected;
            }
        }

        /// <summary>
        /// Use this function to throw an exception if we aren't connected to the hardware
        /// </summary>
        /// <param name="name">The name of the property or method to check the connection to for an informative exception.</param>
        private void CheckConnected(string name)
        {
            if (!IsConnected)
            {
                throw new ASCOM.NotConnectedException("Must be connected in order to access " + name);
            }
        }

        #endregion

        private void ReadConfig()
        {
            _config = new Configuration(AscomRotatorConfig.Filename);
            _config.DefaultDirectory = PWLib.Paths.Pwi4.Settings;
            // The file is looked for in the server's settings folder. A missing key falls back to
            // "Info".
            _config.Load();

            string defaultValue = "Info";
            string value = _config.Get(AscomRotatorConfig.Key.LogLevel, defaultValue);
            // Only exact, case-sensitive names match, so "trace" falls to the default and gives
            // Info.
            switch (value)
            {
                case "Trace": _log.LoggerLevel = LoggerLevel.Trace; break;
                case "Debug": _log.LoggerLevel = LoggerLevel.Debug; break;
                case "Info": _log.LoggerLevel = LoggerLevel.Info; break;
                case "Warning": _log.LoggerLevel = LoggerLevel.Warning; break;
                case "Error": _log.LoggerLevel = LoggerLevel.Error; break;
                default: _log.LoggerLevel = LoggerLevel.Info; break;
            }
        }

        private void WriteConfig() 
        {
            // Enum ToString gives "Trace" through "Error", the exact strings ReadConfig matches,
            // so the saved level reads back unchanged.
            _config.Set(AscomRotatorConfig.Key.LogLevel, _log.LoggerLevel.ToString());
            try
            {
                _config.Save();
            }
            catch (Exception e)
            {
                // A failed save is only logged; the new level still applies to this instance.
                _log.Error("Error saving configuration to " + Path.Combine(_config.DefaultDirectory, _config.DefaultFilename) + ": " + e);
            }
        }

        /// <summary>
        /// Returns +1 in the default non-reversed state, -1 if reversed. 
        /// </summary>
        private int ReverseSign
        {
            get
            {
                // Reads the public Reverse property, which goes through LogCall, so each use also
                // logs a Get Reverse entry.
                if (Reverse)
                {
                    return -1;
                }
                else
                {
                    return +1;
                }
            }
        }

    }

    /// <summary>
    /// Status reported by PWI4's mount/status message.
    /// </summary>
    class Pwi4Status {
        /// <summary>
        /// The array always holds two entries, so Pwi4Comm.GetStatus reads axis0 and axis1.
        /// </summary>
        public Pwi4MountStatus Mount = new Pwi4MountStatus();
    }

    /// <summary>
    /// Status of the mount as reported by PWI4.
    /// </summary>
    class Pwi4MountStatus {
        /// <summary>
        /// Entries stay null until GetStatus fills them.
        /// </summary>
        public Pwi4MountAxisStatus[] Axis = new Pwi4MountAxisStatus[2];
    }

    /// <summary>
    /// Status of one axis as reported by PWI4.
    /// </summary>
    class Pwi4MountAxisStatus {
        public bool IsEnabled;
        public double PositionDegs;
    }

    /// <summary>
    /// Status of the rotator well-specified for the ASCOM Rotator driver.
    /// </summary>
    class AscomRotatorStatus
    {
        /// <summary>
        /// Each field keeps its default, false or 0, when the status lacks the matching key.
        /// </summary>
        public bool IsPwi4ConnectedToRotator;
        public double MechPositionDegs;
        public double FieldAngleDegs;
        public bool IsSlewing;
    }

}

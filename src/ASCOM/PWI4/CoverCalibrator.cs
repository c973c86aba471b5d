/*
 * Exposes a mirror cover to COM clients as an ASCOM CoverCalibrator, with only the cover side
 * working; calibrator members report NotPresent or throw not-implemented exceptions. Setting
 * Connected to true probes the server through Pwi4MirrorCoverClient and then connects it.
 * CoverState polls the client's shutter code and maps it to CoverStatus, and OpenCover, CloseCover
 * and HaltCover pass straight to the client. Messages go through the ASCOM TraceLogger tl, which
 * Dispose sets to null, so nothing that logs may be called after Dispose.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using ASCOM;
using ASCOM.DeviceInterface;
using ASCOM.Utilities;

namespace ASCOM.PWI4
{
    /// <summary>
    /// The Guid is the COM class id that clients create, and ClassInterfaceType.None exposes only
    /// the implemented ASCOM interface.
    /// </summary>
    [ComVisible(true)]
    [Guid("B3CC7E60-6CCA-4364-8063-413995B15989")]
    [ClassInterface(ClassInterfaceType.None)]

    public class CoverCalibrator : ICoverCalibratorV1
    {
        /// <summary>
        /// Key for this driver in the ASCOM Profile store, used for registration and for the trace
        /// setting.
        /// </summary>
        internal static string driverID = "ASCOM.PWI4.CoverCalibrator";
        private static string driverDescription = "ZenbeTro mirror cover, controlled via PWI4";

        /// <summary>
        /// Name and default of the Profile value that holds the trace switch; ReadProfile parses
        /// the string with Convert.ToBoolean.
        /// </summary>
        internal static string traceStateProfileName = "Trace Level";
        internal static string traceStateDefault = "false";

        internal TraceLogger tl;

        private string driverVersion = "1.1";

        /// <summary>
        /// One client per driver instance; it keeps the parsed cover state between CoverState
        /// polls.
        /// </summary>
        private Pwi4MirrorCoverClient _client = new Pwi4MirrorCoverClient();

        public CoverCalibrator()
        {
            // ReadProfile is not called here, so the stored trace setting is applied only when
            // something else calls it.
            tl = new TraceLogger("", "ZenbeTro");
            LogMessage("CoverCalibrator", "Constructing CoverCalibrator instance");
            // A new instance starts disconnected until a client sets Connected to true.
            IsConnected = false;
            LogMessage("CoverCalibrator", "Completed initialisation");
        }


        //
        // PUBLIC COM INTERFACE ICoverCalibratorV1 IMPLEMENTATION
        //

        #region Common properties and methods.

        public void SetupDialog()
        {
            // Nothing is read or saved here; the cover's settings live in the server application.
            MessageBox.Show("Configuration is done within PWI4");
        }

        public ArrayList SupportedActions
        {
            get
            {
                tl.LogMessage("SupportedActions Get", "Returning empty arraylist");
                return new ArrayList();
            }
        }

        public string Action(string actionName, string actionParameters)
        {
            // Called with an empty identifier; the two arguments fill the {0} and {1} slots
            // through string.Format.
            LogMessage("", "Action {0}, parameters {1} not implemented", actionName, actionParameters);
            throw new ASCOM.ActionNotImplementedException("Action " + actionName + " is not implemented by this driver");
        }

        public void CommandBlind(string command, bool raw)
        {
            // The connection is checked first, so a disconnected caller gets NotConnectedException
            // rather than MethodNotImplementedException.
            CheckConnected("CommandBlind");
            throw new ASCOM.MethodNotImplementedException("CommandBlind");
        }

        public bool CommandBool(string command, bool raw)
        {
            CheckConnected("CommandBool");
            throw new ASCOM.MethodNotImplementedException("CommandBool");
        }

        public string CommandString(string command, bool raw)
        {
            CheckConnected("CommandString");
            throw new ASCOM.MethodNotImplementedException("CommandString");
        }

        public void Dispose()
        {
            // Tracing is turned off before disposal, and tl is set to null, so any later call that
            // logs throws NullReferenceException.
            tl.Enabled = false;
            tl.Dispose();
            tl = null;
        }

        public bool Connected
        {
            get
            {
                // Reports the local flag only, without asking the server. The flag is also cleared
                // when a CoverState poll fails.
                LogMessage("Connected", "Get {0}", IsConnected);
                return IsConnected;
            }
            set
            {
                tl.LogMessage("Connected", "Set {0}", value);
                if (value)
                {
                    // Both the availability check and the connect must succeed. Any failure is
                    // rethrown as a DriverException that carries only the inner message, and
                    // IsConnected is left as it was.
                    try
                    {
                        _client.CheckPwi4CoverAvailability();
                        _client.Connect();
                        IsConnected = true;
                    }
                    catch (Exception ex)
                    {
                        throw new DriverException("Unable to connect to PWI4 mirror cover: " + ex.Message);
                    }
                }
                else
                {
                    // Disconnecting clears the flag only; nothing is sent to the server.
                    IsConnected = false;
                }
            }
        }

        public string Description
        {
            get
            {
                tl.LogMessage("Description Get", driverDescription);
                return driverDescription;
            }
        }

        public string DriverInfo
        {
            get 
            {
                // Built from the driverVersion field, currently "1.1".
                string driverInfo = "ZenbeTro Mirror Cover ASCOM driver for PWI4. Version: " + String.Format("{0}", driverVersion);
                tl.LogMessage("DriverInfo Get", driverInfo);
                return driverInfo; 
            }
        }

        public string DriverVersion
        {
            get 
            {
                tl.LogMessage("DriverVersion Get", driverVersion);
                return driverVersion; 
            }
        }

        public short InterfaceVersion
        {
            get 
            { 
                // Version 1 matches the ICoverCalibratorV1 interface this class implements.
                LogMessage("InterfaceVersion Get", "1");
                return 1; 
            }
        }

        public string Name
        {
            get
            {
                string name = "ZenbeTro mirror cover";
                tl.LogMessage("Name Get", name);
                return name; 
            }
        }

        #endregion

        #region ICoverCalibrator Implementation

        /// <summary>
        /// Does not call CheckConnected, so it polls the server whether or not the driver is
        /// connected. Codes map as 0 Open, 1 Closed, 2 or 3 Moving, 4 Error, and 5 or any other
        /// value Unknown. Any failure, such as a timeout or unreadable JSON, clears IsConnected and
        /// rethrows.
        /// </summary>
        public CoverStatus CoverState
        {
            get
            {
                try
                {
                    int responseValue = _client.GetShutterState();

                    if (responseValue == 0)
                    {
                        return CoverStatus.Open;
                    }
                    else if (responseValue == 1)
                    {
                        return CoverStatus.Closed;
                    }
                    else if (responseValue == 2 || responseValue == 3)
                    {
                        return CoverStatus.Moving;
                    }
                    else if (responseValue == 4)
                    {
                        return CoverStatus.Error;
                    }
                    else if (responseValue == 5)
                    {
                        return CoverStatus.Unknown;
                    }
                    else
                    {
                        return CoverStatus.Unknown;
                    }
                }
                catch (Exception ex)
                {
                    tl.LogMessage("CoverState Get", "Error: " + ex);
                    IsConnected = false;
                    throw;
                }
            }
        }

        public void OpenCover()
        {
            tl.LogMessage("OpenCover", "");
            try
            {
                // Unlike CoverState, these three commands neither check the connection nor clear
                // IsConnected when they fail; they only log the error and rethrow.
                _client.BeginOpen();
            }
            catch (Exception ex)
            {
                tl.LogMessage("OpenCover", "Error: " + ex);
                throw;
            }
        }

        public void CloseCover()
        {
            tl.LogMessage("CloseCover", "");
            try
            {
                _client.BeginClose();
            }
            catch (Exception ex)
            {
                tl.LogMessage("CloseCover", "Error: " + ex);
                throw;
            }
        }

        public void HaltCover()
        {
            tl.LogMessage("HaltCover", "");
            try
            {
                _client.Stop();
            }
            catch (Exception ex)
            {
                tl.LogMessage("HaltCover", "Error: " + ex);
                throw;
            }
        }

        public CalibratorStatus CalibratorState
        {
            get 
            {
                tl.LogMessage("CalibratorState Get", "Not implemented");
                // NotPresent is the ASCOM way of saying there is no calibrator, which is why the
                // brightness members below throw.
                return CalibratorStatus.NotPresent; 
            }
        }

        public int Brightness
        {
            get 
            {
                tl.LogMessage("Brightness Get", "Not implemented");
                // The false argument marks the getter as the accessor that is not implemented.
                throw new ASCOM.PropertyNotImplementedException("Brightness", false); 
            }
        }

        public int MaxBrightness
        {
            get 
            {
                tl.LogMessage("MaxBrightness Get", "Not implemented");
                throw new ASCOM.PropertyNotImplementedException("MaxBrightness", false); 
            }
        }

        public void CalibratorOn(int Brightness)
        {
            tl.LogMessage("CalibratorOn", "Not implemented. Value set: " + Brightness.ToString());
            throw new ASCOM.MethodNotImplementedException("CalibratorOn");
        }

        public void CalibratorOff()
        {
            tl.LogMessage("CalibratorOff", "Not implemented");
            throw new ASCOM.MethodNotImplementedException("CalibratorOff");
        }
        #endregion

        #region Private properties and methods
        // here are some useful properties and methods that can be used as required
        // to help with driver development

        #region ASCOM Registration

        // Register or unregister driver for ASCOM. This is harmless if already
        // registered or unregistered. 
        //
        private static void RegUnregASCOM(bool bRegister)
        {
            // Registers under the CoverCalibrator device type, with driverID as the key and
            // driverDescription as the name shown to users.
            using (var P = new ASCOM.Utilities.Profile())
            {
                P.DeviceType = "CoverCalibrator";
                if (bRegister)
                {
                    P.Register(driverID, driverDescription);
                }
                else
                {
                    P.Unregister(driverID);
                }
            }
        }

        [ComRegisterFunction]
        public static void RegisterASCOM(Type t)
        {
        }

        [ComUnregisterFunction]
        public static void UnregisterASCOM(Type t)
        {
        }

        #endregion

        /// <summary>
        /// Returns true of there is a valid connection to the driver hardware
        /// </summary>
        private bool IsConnected
        {
            // Only a local flag; it is never checked against the server except when Connected is
            // set to true.
            get;
            set;
        }

        /// <summary>
        /// Use this function to throw an exception if we aren't connected to the hardware
        /// </summary>
        /// <param name="message"></param>
        private void CheckConnected(string message)
        {
            // Used only by the Command methods in this class.
            if (!IsConnected)
            {
                throw new ASCOM.NotConnectedException(message);
            }
        }

        /// <summary>
        /// Read the device configuration from the ASCOM Profile store
        /// </summary>
        internal void ReadProfile()
        {
            using (Profile driverProfile = new Profile())
            {
                driverProfile.DeviceType = "CoverCalibrator";
                // Convert.ToBoolean accepts only "true" or "false" in any letter case, so any
                // other stored text throws FormatException.
                string traceState = driverProfile.GetValue(driverID, traceStateProfileName, string.Empty, traceStateDefault);
                tl.Enabled = Convert.ToBoolean(traceState);
            }
        }

        /// <summary>
        /// Write the device configuration to the  ASCOM  Profile store
        /// </summary>
        internal void WriteProfile()
        {
            using (Profile driverProfile = new Profile())
            {
                driverProfile.DeviceType = "CoverCalibrator";
                // Writes "True" or "False", which ReadProfile parses back.
                driverProfile.WriteValue(driverID, traceStateProfileName, tl.Enabled.ToString());
            }
        }

        /// <summary>
        /// Log helper function that takes formatted strings and arguments
        /// </summary>
        /// <param name="identifier"></param>
        /// <param name="message"></param>
        /// <param name="args"></param>
        internal void LogMessage(string identifier, string message, params object[] args)
        {
            // string.Format runs even with no arguments, so a message that contains a literal
            // brace with no arguments still goes through format parsing and can throw
            // FormatException.
            var msg = string.Format(message, args);
            tl.LogMessage(identifier, msg);
        }
        #endregion
   }
}

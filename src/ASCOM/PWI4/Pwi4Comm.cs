using ASCOM.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PWLib;
using System;
using System.IO;
using System.Linq;
using System.Net;

namespace ASCOM.PWI4
{
    /// <summary>
    /// Provides communications and protocol for communicating with PWI4.
    /// </summary>
    class Pwi4Comm
    {
        Logger _log;

        public Pwi4Comm(Logger logger)
        {
            _log = logger;
        }

        /// <summary>
        /// HTTP REST API endpoint for PWI4.
        /// </summary>
        public string ServerUrlBase { get; set; } = "http://localhost:8220/";

        /// <summary>
        /// Raised with the URL before each Request, and with the response text after it.
        /// </summary>
        public event Action<string> MakingRequest;
        public event Action<string> ReceivedResponse;

        /// <summary>
        /// Returns the focuser status from the focuser/status JSON message.
        /// </summary>
        public AscomFocuserStatus GetFocuserStatus()
        {
            JObject status = GetJsonStatus("focuser/status");
            return new AscomFocuserStatus
            {
                IsPwi4ConnectedToFocuser = (bool)status["is_connected"],
                IsEnabled = (bool)status["is_enabled"],
                Position = (double)status["position"],
                IsMoving = (bool)status["is_moving"],
            };
        }

        /// <summary>
        /// Returns the dome status from the dome/status JSON message.
        /// </summary>
        public AscomDomeStatus GetDomeStatus()
        {
            JObject status = GetJsonStatus("dome/status");
            return new AscomDomeStatus
            {
                IsPwi4ConnectedToDome = (bool)status["is_connected"],
                IsShutterEnabled = (bool)status["is_shutter_enabled"],
                IsRotationEnabled = (bool)status["is_rotation_enabled"],
                IsFollowingMount = (bool)status["is_following_mount"],
                IsShutterClosed = (bool)status["is_shutter_closed"],
                IsShutterOpen = (bool)status["is_shutter_open"],
                IsShutterMoving = (bool)status["is_shutter_moving"],
                IsRotationMoving = (bool)status["is_rotation_moving"],
                ShutterPosition = (double)status["shutter_position"],
                RotationAzimuth = (double)status["rotation_azimuth"],
            };
        }

        /// <summary>
        /// Returns both mount axes from the mount/status JSON message.
        /// </summary>
        public Pwi4Status GetStatus()
        {
            JObject status = GetJsonStatus("mount/status");
            Pwi4Status result = new Pwi4Status();
            for (int axis = 0; axis < result.Mount.Axis.Length; axis++)
            {
                JToken axisStatus = status["axis" + axis];
                result.Mount.Axis[axis] = new Pwi4MountAxisStatus
                {
                    IsEnabled = (bool)axisStatus["is_enabled"],
                    PositionDegs = (double)axisStatus["position_degs"],
                };
            }
            return result;
        }

        private JObject GetJsonStatus(string path)
        {
            string statusJson;
            using (var webClient = new SmartExpiringWebClient())
            {
                statusJson = webClient.DownloadString(ServerUrlBase + path);
            }
            _log.Trace("Status: {0}", statusJson);
            return JObject.Parse(statusJson);
        }

        /// <summary>
        /// Returns the ASCOM rotator status from the contents of the JSON status message.
        /// </summary>
        public AscomRotatorStatus GetRotatorStatus()
        {
            string rotatorStatusJson;
            using (var webClient = new SmartExpiringWebClient()) // close it eventually
            {
                // Throws on connection failure or after the 2 s timeout. Rotator turns this into a
                // connect error or LostConnection.
                rotatorStatusJson = webClient.DownloadString(ServerUrlBase + "status");
            }
            // The full status body is logged only at Trace.
            _log.Trace("Status: {0}", rotatorStatusJson);

            AscomRotatorStatus result = new AscomRotatorStatus();
            JsonTextReader reader = new JsonTextReader(new StringReader(rotatorStatusJson));
            // The flags follow key names, not nesting depth. A StartObject sets isInTopLevel unless
            // it opens the state object, and any EndObject clears all three. A key is read only
            // under the first flag that is set, checked in the order rotator, top level, state.
            bool isInTopLevel = false;
            bool isInRotator = false;
            bool isInMoveState = false;
            while (reader.Read())
            {
                switch (reader.TokenType)
                {
                    case JsonToken.EndObject:
                        isInRotator = false;
                        isInTopLevel = false;
                        isInMoveState = false;
                        break;
                    case JsonToken.PropertyName:
                        if ((String)reader.Value == "rotator" && !isInRotator)
                        {
                            isInRotator = true;
                        }
                        else if ((String)reader.Value == "state" && !isInMoveState)
                        {
                            isInMoveState = true;
                        }
                        else if (isInRotator)
                        {
                            if ((String)reader.Value == "mech_position_degs")
                            {
                                reader.Read();
                                // Must arrive as a JSON float. Json.NET boxes integer tokens as
                                // long, and unboxing a long as double throws.
                                result.MechPositionDegs = (double)reader.Value;
                            }
                            else if ((String)reader.Value == "field_angle_degs")
                            {
                                reader.Read();
                                result.FieldAngleDegs = (double)reader.Value;
                            }
                        }
                        else if (isInTopLevel)
                        {
                            if ((String)reader.Value == "is_connected")
                            {
                                reader.Read();
                                result.IsPwi4ConnectedToRotator = (bool)reader.Value;
                            }
                        }
                        else if (isInMoveState)
                        {
                            if ((String)reader.Value == "is_slewing")
                            {
                                reader.Read();
                                result.IsSlewing = (bool)reader.Value;
                            }
                        }
                        break;
                    case JsonToken.StartObject:
                        // Top level, or a nested state object whose is_slewing is read below.
                        isInTopLevel = !isInMoveState;
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// Sends a simple request and captures the response, which is text.
        /// </summary>
        /// <param name="path"></param>
        public string Request(string path)
        {
            // A new CallLogger is made on each call, so its rate-limit state is not shared with
            // the driver's. Entries are logged under this method's name with the path as the
            // argument.
            CallLogger callLogger = new CallLogger(_log);

            using (var webClient = new SmartExpiringWebClient())
            {
                // The base ends in '/', so the path's leading '/' is dropped.
                string uri = ServerUrlBase + path.TrimStart('/');

                try
                {
                    MakingRequest?.Invoke(uri);
                    string response = callLogger.LogCall<string>(path, () => webClient.DownloadString(uri));
                    ReceivedResponse?.Invoke(response);
                    return response;
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// A web client with a short request timeout.
    /// </summary>
    class SmartExpiringWebClient : WebClient
    {
        protected override WebRequest GetWebRequest(Uri address)
        {
            var result = base.GetWebRequest(address);
            // Applies to each request from this client; failure shows up as a WebException after 2
            // s.
            result.Timeout = 2000;
            return result;
        }
    }
}

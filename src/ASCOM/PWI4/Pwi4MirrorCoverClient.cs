/*
 * Polls the server over HTTP, turns its mount status JSON into integer cover-state properties, and
 * sends open, close and stop requests. Each GetShutterState call fetches mount/status first.
 * ReadMountStatusInternal skips parsing when the text matches the last one, so the properties keep
 * their earlier values. Connect clears that cached text so its first read parses afresh.
 * GetShutterState reduces the properties to a code from 0 to 5, which CoverCalibrator maps to a
 * CoverStatus. Commands go through AppController.Instance.Request, and every status fetch uses the
 * nested short-timeout web client.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using Newtonsoft.Json;
using PWLib.Apps;
using PWLib.Tasks;

namespace ASCOM.PWI4
{
    class Pwi4MirrorCoverClient
    {
        /// <summary>
        /// Makes two fetches, mount/status and then the root status. Either one can throw, through
        /// the 2 s timeout or a parse error, and that is the failure the caller reports. The
        /// rotator flag is only stored.
        /// </summary>
        public void CheckPwi4CoverAvailability()
        {
            ReadMountStatus();
            AscomRotatorStatus status = ReadRotatorStatus();
            _isPwi4ConnectedToRotator = status.IsPwi4ConnectedToRotator;
        }

        public void Connect()
        {
            // Clearing the cached text forces the next read to parse, even when the server sends
            // the same text as before.
            IsShutterConnected = 0;
            _lastPwi4MountStatus = "";
            ReadMountStatus();
        }

        /// <summary>
        /// Traced cases: not connected gives 0; absent gives 4; Position 0 gives 0; Position 1 with
        /// PercentOpen 85 gives 0, with 0 gives 1, and with 40 gives 5; Position 2 gives 2 and
        /// Position 3 gives 3. Any other Position falls through to 0.
        /// </summary>
        public int GetShutterState()
        {
            ReadMountStatus();

            if (IsShutterConnected == 0)
            {
                return 0;
            }

            if (IsShutterAbsent == 1)
            {
                return 4;
            }
            else
            {
                if (Position == 0)
                {
                    return 0;
                }
                else if (Position == 1)
                {
                    // The test is strictly greater, so exactly 80 percent gives 5 and not 0.
                    if (PercentOpen > 80)
                    {
                        return 0;
                    }
                    else if (PercentOpen == 0)
                    {
                        return 1;
                    }
                    else
                    {
                        return 5;
                    }
                }
                else if (Position == 2)
                {
                    return 2;
                }
                else if (Position == 3)
                {
                    return 3;
                }
            }

            return 0;
        }

        public void BeginOpen()
        {
            // The delegate assigned to Run is called at once on this thread, so the request is
            // made, or throws, before BeginOpen returns.
            Task task = new Task();
            task.NameSpace = this.GetType().Namespace;
            task.Run = () =>
            {
                AppController.Instance.Request("/mirrorcover/open");
                // Set only when Request returned without throwing.
                NextIsMoving = 2;
            };
            task.Run();
        }

        public void BeginClose()
        {
            Task task = new Task();
            task.NameSpace = this.GetType().Namespace;
            task.Run = () =>
            {
                AppController.Instance.Request("/mirrorcover/close");
                // Set to 3 here, against 2 for an open, again only after a request that did not
                // throw.
                NextIsMoving = 3;
            };
            task.Run();
        }

        public void Stop()
        {
            Task task = new Task();
            task.NameSpace = this.GetType().Namespace;
            task.Run = () =>
            {
                AppController.Instance.Request("/mirrorcover/stop");
            };
            task.Run();
        }

        /// <summary>
        /// Status of the rotator well-specified for the ASCOM Rotator driver.
        /// </summary>
        AscomRotatorStatus ReadRotatorStatus()
        {
            AscomRotatorStatus result = new AscomRotatorStatus();

            String pwi4CurrentStatus;
            using (var webClient = new SmartExpiringWebClient()) // close it eventually
            {
                // Uses the server base URL from AppController.Instance, not the one held by a
                // Pwi4Comm.
                pwi4CurrentStatus = webClient.DownloadString(AppController.Instance.ServerUrlBase + "status");
            }

            // Traced on {"state":{"is_slewing":true},"rotator":{"field_angle_degs":12.5}}: the
            // outer StartObject sets isInTopLevel, and "state" sets isInMoveState. Its StartObject
            // clears isInTopLevel, so is_slewing lands in IsSlewing, and the EndObject clears all
            // three flags. "rotator" then sets isInRotator, and field_angle_degs is read under it
            // because isInRotator is checked first.
            JsonTextReader reader = new JsonTextReader(new StringReader(pwi4CurrentStatus));
            bool isInTopLevel = false;
            bool isInRotator = false;
            bool isInMoveState = false;
            while(reader.Read())
            {
                switch (reader.TokenType)
                {
                    case JsonToken.EndObject:
                        isInRotator = false;
                        isInTopLevel = false;
                        isInMoveState = false;
                        break;
                    case JsonToken.PropertyName:
                        // The !isInRotator test matters: while inside the rotator object, a key
                        // named "rotator" falls through to the field checks instead of setting the
                        // flag again.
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

        void ReadMountStatus()
        {
            String pwi4CurrentMountStatus;
            using (var webClient = new SmartExpiringWebClient()) // close it eventually
            {
                pwi4CurrentMountStatus = webClient.DownloadString(AppController.Instance.ServerUrlBase + "mount/status");
            }

            ReadMountStatusInternal(pwi4CurrentMountStatus);
        }

        void ReadMountStatusInternal(String pwi4CurrentMountStatus)
        {
            // An identical response skips parsing entirely, so every property keeps the value it
            // last had.
            if (pwi4CurrentMountStatus == _lastPwi4MountStatus)
            {
                return;
            }
            _lastPwi4MountStatus = pwi4CurrentMountStatus;

            // Default.
            IsShutterConnected = 0;

            JsonTextReader reader = new JsonTextReader(new StringReader(pwi4CurrentMountStatus));
            // Walks every token at any depth, so a property with one of these names anywhere in
            // the message is picked up.
            while (reader.Read())
            {
                if (reader.TokenType == JsonToken.PropertyName)
                {
                    if ((String)reader.Value == "aux1_position")
                    {
                        reader.Read();
                        // Json.NET gives whole JSON numbers as boxed Int64, which this unboxes and
                        // narrows to int.
                        Position = (int)((long)reader.Value);
                    }
                    else if ((String)reader.Value == "aux1_percent_open")
                    {
                        // Hack for poorly behaved JSON generation.
                        bool isValid = true;
                        while(true)
                        {
                            reader.Read();
                            if (reader.TokenType != JsonToken.Float && reader.TokenType != JsonToken.Integer)
                            {
                                isValid = false;
                                break;
                            }

                            if (reader.TokenType == JsonToken.Integer || reader.Value.ToString() != "NaN")
                            {
                                break;
                            }

                            // Don't accept NaNs unless it's the last value in the list.
                            reader.Read();
                            if (reader.TokenType != JsonToken.EndArray)
                            {
                                isValid = false;
                                break;
                            }
                            break;
                        }
                        if (isValid)
                        {
                            // The cast truncates toward zero, so 80.9 becomes 80, which
                            // GetShutterState does not count as open.
                            PercentOpen = (int)Convert.ToDouble(reader.Value);
                        }
                    }
                    else if ((String)reader.Value == "aux1_is_absent")
                    {
                        // Hack for poorly behaved JSON generation.
                        bool isValid = true;
                        // A JSON boolean is taken as is, and -1 converts to true. Any other
                        // integer is accepted only when an array end follows, and then the end
                        // token's null converts to false. Otherwise IsShutterAbsent keeps its
                        // earlier value.
                        while(true)
                        {
                            reader.Read();
                            if (reader.TokenType != JsonToken.Boolean && reader.TokenType != JsonToken.Integer)
                            {
                                isValid = false;
                                break;
                            }

                            if (reader.TokenType == JsonToken.Boolean)
                            {
                                break;
                            }

                            if (reader.TokenType == JsonToken.Integer && reader.Value.ToString() == "-1")
                            {
                                break;
                            }

                            reader.Read();
                            if (reader.TokenType != JsonToken.EndArray)
                            {
                                isValid = false;
                                break;
                            }
                            break;
                        }
                        if (isValid)
                        {
                            // Stored as 1 or 0 rather than bool, like the other flag properties.
                            IsShutterAbsent = Convert.ToBoolean(reader.Value) ? 1 : 0;
                        }
                    }
                    else if ((String)reader.Value == "aux1_shutter_state")
                    {
                        reader.Read();
                        // Read as an integer, like aux1_position; GetShutterState does not use it.
                        ShutterState = (int)((long)reader.Value);
                    }
                    else if ((String)reader.Value == "aux1_color_index")
                    {
                        // Hack for poorly behaved JSON generation.
                        bool isValid = true;
                        while(true)
                        {
                            reader.Read();
                            // Uses the same NaN rules as aux1_percent_open, but keeps the fraction
                            // as a float.
                            if (reader.TokenType != JsonToken.Float && reader.TokenType != JsonToken.Integer)
                            {
                                isValid = false;
                                break;
                            }

                            if (reader.TokenType == JsonToken.Integer || reader.Value.ToString() != "NaN")
                            {
                                break;
                            }

                            // Don't accept NaNs unless it's the last value in the list.
                            reader.Read();
                            if (reader.TokenType != JsonToken.EndArray)
                            {
                                isValid = false;
                                break;
                            }
                            break;
                        }
                        if (isValid)
                        {
                            ColorIndex = (float)Convert.ToDouble(reader.Value);
                        }
                    }
                    else if ((String)reader.Value == "aux1_is_moving")
                    {
                        // Hack for poorly behaved JSON generation.
                        bool isValid = true;
                        while(true)
                        {
                            reader.Read();
                            // Uses the same boolean rules as aux1_is_absent; the blocks for
                            // is_closed, is_opened and is_connected below repeat them.
                            if (reader.TokenType != JsonToken.Boolean && reader.TokenType != JsonToken.Integer)
                            {
                                isValid = false;
                                break;
                            }

                            if (reader.TokenType == JsonToken.Boolean)
                            {
                                break;
                            }

                            if (reader.TokenType == JsonToken.Integer && reader.Value.ToString() == "-1")
                            {
                                break;
                            }

                            reader.Read();
                            if (reader.TokenType != JsonToken.EndArray)
                            {
                                isValid = false;
                                break;
                            }
                            break;
                        }
                        if (isValid)
                        {
                            IsMoving = Convert.ToBoolean(reader.Value) ? 1 : 0;
                        }
                    }
                    else if ((String)reader.Value == "aux1_is_closed")
                    {
                        // Hack for poorly behaved JSON generation.
                        bool isValid = true;
                        while(true)
                        {
                            reader.Read();
                            if (reader.TokenType != JsonToken.Boolean && reader.TokenType != JsonToken.Integer)
                            {
                                isValid = false;
                                break;
                            }

                            if (reader.TokenType == JsonToken.Boolean)
                            {
                                break;
                            }

                            if (reader.TokenType == JsonToken.Integer && reader.Value.ToString() == "-1")
                            {
                                break;
                            }

                            reader.Read();
                            if (reader.TokenType != JsonToken.EndArray)
                            {
                                isValid = false;
                                break;
                            }
                            break;
                        }
                        if (isValid)
                        {
                            IsClosed = Convert.ToBoolean(reader.Value) ? 1 : 0;
                        }
                    }
                    else if ((String)reader.Value == "aux1_is_opened")
                    {
                        // Hack for poorly behaved JSON generation.
                        bool isValid = true;
                        while (true)
                        {
                            reader.Read();
                            if (reader.TokenType != JsonToken.Boolean && reader.TokenType != JsonToken.Integer)
                            {
                                isValid = false;
                                break;
                            }

                            if (reader.TokenType == JsonToken.Boolean)
                            {
                                break;
                            }

                            if (reader.TokenType == JsonToken.Integer && reader.Value.ToString() == "-1")
                            {
                                break;
                            }

                            reader.Read();
                            if (reader.TokenType != JsonToken.EndArray)
                            {
                                isValid = false;
                                break;
                            }
                            break;
                        }
                        if (isValid)
                        {
                            IsOpened = Convert.ToBoolean(reader.Value) ? 1 : 0;
                        }
                    }
                    else if ((String)reader.Value == "aux1_is_connected")
                    {
                        // Hack for poorly behaved JSON generation.
                        bool isValid = true;
                        while(true)
                        {
                            reader.Read();
                            if (reader.TokenType != JsonToken.Boolean && reader.TokenType != JsonToken.Integer)
                            {
                                isValid = false;
                                break;
                            }

                            if (reader.TokenType == JsonToken.Boolean)
                            {
                                break;
                            }

                            if (reader.TokenType == JsonToken.Integer && reader.Value.ToString() == "-1")
                            {
                                break;
                            }

                            reader.Read();
                            if (reader.TokenType != JsonToken.EndArray)
                            {
                                isValid = false;
                                break;
                            }
                            break;
                        }
                        if (isValid)
                        {
                            // The only way this flag becomes 1, which GetShutterState needs before
                            // it looks at any other property.
                            IsShutterConnected = Convert.ToBoolean(reader.Value) ? 1 : 0;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Holds the last mount status text parsed; "" means nothing has been parsed yet.
        /// </summary>
        String _lastPwi4MountStatus = "";

        /// <summary>
        /// A web client with a short request timeout.
        /// </summary>
        class SmartExpiringWebClient : WebClient
        {
            protected override WebRequest GetWebRequest(Uri address)
            {
                var result = base.GetWebRequest(address);
                // Each request gives up after 2000 ms, which surfaces as a WebException to the
                // caller.
                result.Timeout = 2000;
                return result;
            }
        }

        public bool Tracking
        {
            get;
            private set;
        }

        /// <summary>
        /// 1 when the last parsed status said the cover is connected, otherwise 0.
        /// </summary>
        public int IsShutterConnected
        {
            get;
            set;
        }

        /// <summary>
        /// Raw aux1_position value; GetShutterState acts on 0 to 3.
        /// </summary>
        public int Position
        {
            get;
            set;
        }

        /// <summary>
        /// Whole percent, truncated from the server's number.
        /// </summary>
        public int PercentOpen
        {
            get;
            set;
        }

        public int IsShutterAbsent
        {
            get;
            set;
        }

        public int ShutterState
        {
            get;
            set;
        }

        public float ColorIndex
        {
            get;
            set;
        }

        public int IsMoving
        {
            get;
            set;
        }

        public int NextIsMoving
        {
            get;
            set;
        }

        public int CachedIsMoving
        {
            get;
            set;
        }

        public int IsClosed
        {
            get;
            set;
        }

        public int IsOpened
        {
            get;
            set;
        }

        bool _isPwi4ConnectedToRotator = false;
    }
}

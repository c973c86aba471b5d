// Stands in for the PWI4 application: a plain server that keeps each device's state in memory
// and answers from it, over the interface that ../shared/pwi4-protocol.md describes: HTTP on
// localhost:8220 and :8221 (the second PWI4, with a focuser of its own) and the telescope's line
// protocol on TCP 127.0.0.1:9220. It prints a line for each request or command.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PWI4
{
    public class Pwi4Server
    {
        /// <summary>
        /// How long a move reports itself moving.
        /// </summary>
        public double MoveSeconds = 2;

        private const double Latitude = 35.0;
        private const double Longitude = -110.0;
        private const double ElevationMeters = 2000.0;
        private const double GuideRateArcsecPerSec = 7.5;

        private readonly object _lock = new object();
        private HttpListener _http;
        private TcpListener _tcp;
        private readonly List<TcpClient> _tcpClients = new List<TcpClient>();

        private readonly Dictionary<int, Focuser> _focusers = new Dictionary<int, Focuser> { { 8220, new Focuser() }, { 8221, new Focuser() } };

        private double _fieldAngleDegs = 0.0;
        private readonly Motion _rotatorMotion = new Motion();

        private double _raHours = 0.0, _decDegs = 0.0, _azimuthDegs = 0.0, _altitudeDegs = 0.0;
        private double _parkAzimuthDegs = 0.0, _parkAltitudeDegs = 0.0;
        private double _raRateArcsecPerSec = 0.0, _decRateArcsecPerSec = 0.0;
        private bool _isTracking = false;
        private readonly bool[] _axisEnabled = new bool[2];
        private readonly Motion _raDecMotion = new Motion(), _altAzMotion = new Motion();

        private bool _domeConnected = false, _shutterEnabled = false, _rotationEnabled = false, _followingMount = false;
        private double _domeAzimuthDegs = 0.0, _shutterPositionDegs = 0.0;
        /// <summary>
        /// true open, false closed, null where a stop left it in between.
        /// </summary>
        private bool? _shutterTargetOpen = false;
        private readonly Motion _shutterMotion = new Motion();

        private double _coverStartPercent = 0.0, _coverTargetPercent = 0.0;
        private readonly Motion _coverMotion = new Motion();

        private class Focuser
        {
            public bool IsEnabled = false;
            public double Position = 0.0;
            public readonly Motion Motion = new Motion();
        }

        /// <summary>
        /// A move in time: it reports itself moving until its end, or until it is stopped.
        /// </summary>
        private class Motion
        {
            private DateTime _start, _end;

            public void Begin(double seconds)
            {
                _start = DateTime.UtcNow;
                _end = _start.AddSeconds(seconds);
            }

            public void Stop()
            {
                if (IsMoving)
                {
                    _end = DateTime.UtcNow;
                }
            }

            public bool IsMoving { get { return DateTime.UtcNow < _end; } }

            public double Fraction { get { return IsMoving ? (DateTime.UtcNow - _start).TotalSeconds / (_end - _start).TotalSeconds : 1.0; } }
        }

        public void Start()
        {
            _http = new HttpListener();
            foreach (int port in _focusers.Keys)
            {
                _http.Prefixes.Add("http://localhost:" + port + "/");
            }
            _http.Start();
            _tcp = new TcpListener(IPAddress.Loopback, 9220);
            _tcp.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _tcp.Start();
            new Thread(ServeHttp) { IsBackground = true }.Start();
            new Thread(ServeTcp) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _http.Close();
            _tcp.Stop();
            lock (_tcpClients)
            {
                _tcpClients.ForEach(client => client.Close());
                _tcpClients.Clear();
            }
        }

        private void ServeHttp()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _http.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string path = context.Request.Url.AbsolutePath.TrimStart('/');
                int port = context.Request.LocalEndPoint.Port;
                Console.WriteLine("HTTP :" + port + " /" + path + context.Request.Url.Query);
                string body;
                try
                {
                    lock (_lock)
                    {
                        body = Answer(path, context.Request.QueryString, _focusers[port]);
                    }
                    context.Response.StatusCode = body == null ? 404 : 200;
                }
                catch (Exception e)
                {
                    body = e.Message;
                    context.Response.StatusCode = 400;
                }
                byte[] bytes = Encoding.UTF8.GetBytes(body ?? "Unknown path: /" + path);
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// Answers one HTTP request: a status in JSON, "OK" for a command, null for an unknown path.
        /// </summary>
        private string Answer(string path, NameValueCollection query, Focuser focuser)
        {
            switch (path)
            {
                case "status":
                    return Json(new JObject
                    {
                        ["is_connected"] = true,
                        ["rotator"] = new JObject { ["mech_position_degs"] = _fieldAngleDegs, ["field_angle_degs"] = _fieldAngleDegs },
                        ["state"] = _rotatorMotion.IsMoving ? "slewing" : "idle",
                        ["is_slewing"] = _rotatorMotion.IsMoving,
                    });
                case "mount/status":
                    return Json(new JObject
                    {
                        ["timestamp_utc"] = DateTime.UtcNow.ToString("o"),
                        ["axis0"] = new JObject { ["is_enabled"] = _axisEnabled[0], ["position_degs"] = _azimuthDegs },
                        ["axis1"] = new JObject { ["is_enabled"] = _axisEnabled[1], ["position_degs"] = _altitudeDegs },
                        ["aux1_is_connected"] = true,
                        ["aux1_is_absent"] = false,
                        ["aux1_position"] = !_coverMotion.IsMoving ? 1 : _coverTargetPercent == 100.0 ? 2 : 3,
                        ["aux1_percent_open"] = CoverPercentOpen,
                        ["aux1_shutter_state"] = 0,
                        ["aux1_color_index"] = 0.0,
                        ["aux1_is_moving"] = _coverMotion.IsMoving,
                        ["aux1_is_closed"] = !_coverMotion.IsMoving && _coverTargetPercent == 0.0,
                        ["aux1_is_opened"] = !_coverMotion.IsMoving && _coverTargetPercent == 100.0,
                    });
                case "focuser/status":
                    return Json(new JObject
                    {
                        ["is_connected"] = true,
                        ["is_enabled"] = focuser.IsEnabled,
                        ["position"] = focuser.Position,
                        ["is_moving"] = focuser.Motion.IsMoving,
                    });
                case "dome/status":
                    return Json(new JObject
                    {
                        ["is_connected"] = _domeConnected,
                        ["is_shutter_enabled"] = _shutterEnabled,
                        ["is_rotation_enabled"] = _rotationEnabled,
                        ["is_following_mount"] = _followingMount,
                        ["is_shutter_closed"] = !_shutterMotion.IsMoving && _shutterTargetOpen == false,
                        ["is_shutter_open"] = !_shutterMotion.IsMoving && _shutterTargetOpen == true,
                        ["is_shutter_moving"] = _shutterMotion.IsMoving,
                        ["is_rotation_moving"] = _followingMount && _altAzMotion.IsMoving,
                        ["shutter_position"] = _shutterPositionDegs,
                        ["rotation_azimuth"] = DomeAzimuthDegs,
                    });
                case "focuser/enable":
                    focuser.IsEnabled = true;
                    break;
                case "focuser/goto":
                    focuser.Position = Number(query["target"]);
                    focuser.Motion.Begin(MoveSeconds);
                    break;
                case "focuser/stop":
                    focuser.Motion.Stop();
                    break;
                case "rotator/goto_field":
                    _fieldAngleDegs = Number(query["degs"]);
                    _rotatorMotion.Begin(MoveSeconds);
                    break;
                case "rotator/offset":
                    _fieldAngleDegs += Number(query["degs"]);
                    _rotatorMotion.Begin(MoveSeconds);
                    break;
                case "rotator/stop":
                    _rotatorMotion.Stop();
                    break;
                case "dome/connect":
                    _domeConnected = true;
                    break;
                case "dome/rotation/enable":
                    _rotationEnabled = true;
                    break;
                case "dome/rotation/follow":
                    _followingMount = true;
                    break;
                case "dome/rotation/stop":
                    _domeAzimuthDegs = DomeAzimuthDegs;
                    _followingMount = false;
                    break;
                case "dome/shutter/enable":
                    _shutterEnabled = true;
                    break;
                case "dome/shutter/disable":
                    _shutterEnabled = false;
                    break;
                case "dome/shutter/open":
                case "dome/shutter/close":
                    if (_shutterEnabled)
                    {
                        _shutterTargetOpen = path == "dome/shutter/open";
                        _shutterPositionDegs = path == "dome/shutter/open" ? 90.0 : 0.0;
                        _shutterMotion.Begin(MoveSeconds);
                    }
                    break;
                case "dome/shutter/stop":
                    if (_shutterMotion.IsMoving)
                    {
                        _shutterTargetOpen = null;
                        _shutterMotion.Stop();
                    }
                    break;
                case "mirrorcover/open":
                case "mirrorcover/close":
                    _coverStartPercent = CoverPercentOpen;
                    _coverTargetPercent = path == "mirrorcover/open" ? 100.0 : 0.0;
                    _coverMotion.Begin(MoveSeconds);
                    break;
                case "mirrorcover/stop":
                    if (_coverMotion.IsMoving)
                    {
                        _coverTargetPercent = _coverStartPercent + (_coverTargetPercent - _coverStartPercent) * _coverMotion.Fraction;
                        _coverMotion.Stop();
                    }
                    break;
                case "mount/enable":
                    _axisEnabled[int.Parse(query["axis"])] = true;
                    break;
                case "mount/find_home":
                    _azimuthDegs = 0.0;
                    _altitudeDegs = 0.0;
                    _altAzMotion.Begin(MoveSeconds);
                    break;
                case "mount/offset":
                    if (query["ra_set_rate_arcsec_per_sec"] != null)
                    {
                        _raRateArcsecPerSec = Number(query["ra_set_rate_arcsec_per_sec"]);
                    }
                    if (query["dec_set_rate_arcsec_per_sec"] != null)
                    {
                        _decRateArcsecPerSec = Number(query["dec_set_rate_arcsec_per_sec"]);
                    }
                    break;
                default:
                    return null;
            }
            return "OK";
        }

        private double CoverPercentOpen { get { return _coverMotion.IsMoving ? _coverStartPercent : _coverTargetPercent; } }

        private double DomeAzimuthDegs { get { return _followingMount ? _azimuthDegs : _domeAzimuthDegs; } }

        private void ServeTcp()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _tcp.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                lock (_tcpClients)
                {
                    _tcpClients.Add(client);
                }
                new Thread(() => ServeConnection(client)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Runs one connection's commands: a command line, then one line for each argument.
        /// </summary>
        private void ServeConnection(TcpClient client)
        {
            try
            {
                using (client)
                {
                    var reader = new StreamReader(client.GetStream());
                    var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
                    string command;
                    while ((command = reader.ReadLine()) != null)
                    {
                        command = command.Trim();
                        bool takesTwoArguments = command == "gotoradecapp" || command == "gotoaltaz" || command == "pulseguide";
                        string[] args = takesTwoArguments ? new[] { reader.ReadLine(), reader.ReadLine() } : new string[0];
                        Console.WriteLine("TCP " + command + " " + string.Join(" ", args));
                        string reply;
                        try
                        {
                            lock (_lock)
                            {
                                reply = Command(command, args);
                            }
                        }
                        catch (Exception e)
                        {
                            reply = "ERROR " + e.Message;
                        }
                        writer.WriteLine(reply);
                    }
                }
            }
            catch (Exception)
            {
                // The connection was closed.
            }
        }

        private string Command(string command, string[] args)
        {
            switch (command)
            {
                case "status":
                    return StatusLines();
                case "track":
                    _isTracking = true;
                    break;
                case "stop":
                    _isTracking = false;
                    _raDecMotion.Stop();
                    _altAzMotion.Stop();
                    break;
                case "gotoradecapp":
                    _raHours = Number(args[0]);
                    _decDegs = Number(args[1]);
                    _raDecMotion.Begin(MoveSeconds);
                    break;
                case "gotoaltaz":
                    _altitudeDegs = Number(args[0]);
                    _azimuthDegs = Number(args[1]);
                    _altAzMotion.Begin(MoveSeconds);
                    break;
                case "pulseguide":
                    double degs = GuideRateArcsecPerSec * Number(args[1]) / 1000.0 / 3600.0;
                    switch (args[0].Trim())
                    {
                        case "0": _decDegs += degs; break;
                        case "1": _decDegs -= degs; break;
                        case "2": _raHours += degs / 15.0; break;
                        case "3": _raHours -= degs / 15.0; break;
                        default: return "ERROR unknown direction: " + args[0];
                    }
                    break;
                case "park":
                    _azimuthDegs = _parkAzimuthDegs;
                    _altitudeDegs = _parkAltitudeDegs;
                    _altAzMotion.Begin(MoveSeconds);
                    break;
                case "setparkhere":
                    _parkAzimuthDegs = _azimuthDegs;
                    _parkAltitudeDegs = _altitudeDegs;
                    break;
                default:
                    return "ERROR unknown command: " + command;
            }
            return "OK";
        }

        private string StatusLines()
        {
            double daysSinceJ2000 = (DateTime.UtcNow - new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc)).TotalDays;
            double lst = (18.697374558 + 24.06570982441908 * daysSinceJ2000 + Longitude / 15.0) % 24.0;
            var status = new[]
            {
                "mount.ra_apparent_hours=" + Text(_raHours),
                "mount.dec_apparent_degs=" + Text(_decDegs),
                "mount.is_slewing=" + (_raDecMotion.IsMoving || _altAzMotion.IsMoving ? "1" : "0"),
                "mount.is_tracking=" + (_isTracking ? "1" : "0"),
                "external_devices.all_devices_ready_to_observe=1",
                "mount.latitude=" + Text(Latitude),
                "mount.longitude=" + Text(Longitude),
                "mount.elevation_meters=" + Text(ElevationMeters),
                "mount.azimuth=" + Text(_azimuthDegs),
                "mount.altitude=" + Text(_altitudeDegs),
                "mount.lst=" + Text(lst < 0 ? lst + 24.0 : lst),
                "mount.geometry=0",
                "mount.ra_rate_arcsec_per_sec=" + Text(_raRateArcsecPerSec),
                "mount.dec_rate_arcsec_per_sec=" + Text(_decRateArcsecPerSec),
            };
            return "beginstatus" + Environment.NewLine + string.Join(Environment.NewLine, status) + Environment.NewLine + "endstatus";
        }

        private static string Json(JObject value)
        {
            return value.ToString(Formatting.None);
        }

        private static double Number(string text)
        {
            return double.Parse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static string Text(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }
    }
}

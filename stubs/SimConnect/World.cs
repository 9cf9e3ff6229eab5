// A stand-in for the simulator's client API and for the simulator itself, not the real one.
// The simulated world: objects with their variables, airports, known models, the script; read
// from the world file named by SIMCONNECT_WORLD (format: stubs/README.md). Guarded by StandIn.Sync.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Microsoft.FlightSimulator.SimConnect
{
    /// <summary>A simulated object: the user aircraft (id 1), an AI aircraft or a simulated object.</summary>
    public class SimObject
    {
        public uint Id;
        /// <summary>"user", "aircraft" or "object".</summary>
        public string Kind;
        /// <summary>The flight plan given with AISetAircraftFlightPlan or the enroute create.</summary>
        public string Plan;
        public readonly Dictionary<string, object> Vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public string Title => Str("TITLE");
        public double Latitude => Num("PLANE LATITUDE");
        public double Longitude => Num("PLANE LONGITUDE");
        public double Altitude => Num("PLANE ALTITUDE");

        /// <summary>
        /// A variable that neither the world file nor a script line has set reads as 0 here, and
        /// through Str as an empty string, where the real simulator has its own value for each
        /// variable it knows.
        /// </summary>
        public double Num(string name)
        {
            Vars.TryGetValue(name, out object v);
            return World.ToNum(v);
        }

        public string Str(string name)
        {
            Vars.TryGetValue(name, out object v);
            return v is double d ? d.ToString("R", CultureInfo.InvariantCulture) : v as string ?? "";
        }

        internal SimObject Copy()
        {
            SimObject c = new SimObject { Id = Id, Kind = Kind, Plan = Plan };
            foreach (var kv in Vars) c.Vars[kv.Key] = kv.Value;
            return c;
        }
    }

    internal class Airport
    {
        public string Icao;
        public double Lat, Lon, Alt;
        public List<double[]> Runways = new List<double[]>(), Helipads = new List<double[]>(), Parkings = new List<double[]>();
    }

    internal class World
    {
        internal const double FeetPerMeter = 3.28084;
        public string Path, SimName = "Simulator", AircraftLoaded, FlightPlan = "", Capture, Flights;
        public uint Build;
        /// <summary>Milliseconds between the replies of a SECOND request (world line "second MS").</summary>
        public long Second = 1000;
        public bool Quit;
        public uint NextId = 2;
        public readonly List<SimObject> Objects = new List<SimObject>();
        public readonly List<Airport> Airports = new List<Airport>();
        public readonly HashSet<string> Models = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, uint> States = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase) { { "Sim", 1 }, { "View", 1 }, { "Pause", 0 } };
        public readonly List<SimConnect> Connections = new List<SimConnect>();
        public (SimConnect conn, uint ev, string text)? Menu;
        readonly List<KeyValuePair<double, string>> script = new List<KeyValuePair<double, string>>();
        int scriptIndex;
        readonly Stopwatch clock = Stopwatch.StartNew();
        Timer timer;

        public SimObject User => Objects[0];
        public long Now => clock.ElapsedMilliseconds;

        public World(string path)
        {
            Path = path;
            Objects.Add(new SimObject { Id = 1, Kind = "user" });
            SimObject cur = null;
            Airport ap = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '@')
                {
                    int sp = line.IndexOf(' ');
                    script.Add(new KeyValuePair<double, string>(D(line.Substring(1, sp - 1)), line.Substring(sp + 1).Trim()));
                    continue;
                }
                if (line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    cur.Vars[line.Substring(0, eq).Trim()] = Value(line.Substring(eq + 1).Trim());
                    continue;
                }
                int s = line.IndexOf(' ');
                string key = (s < 0 ? line : line.Substring(0, s)).ToLowerInvariant(), rest = s < 0 ? "" : line.Substring(s + 1).Trim();
                double[] n = key == "runway" || key == "helipad" || key == "parking" ? rest.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(D).ToArray() : null;
                switch (key)
                {
                    case "sim": SimName = rest; break;
                    case "build": Build = uint.Parse(rest); break;
                    case "second": Second = long.Parse(rest); break;
                    case "flightplan": FlightPlan = Rel(rest); break;
                    case "loaded": AircraftLoaded = rest; break;
                    case "capture": Capture = Rel(rest); break;
                    case "flights": Flights = Rel(rest); break;
                    case "model": Models.Add(rest); break;
                    case "user": cur = User; break;
                    case "aircraft":
                        cur = new SimObject { Id = rest.Length > 0 ? uint.Parse(rest) : NextId, Kind = "aircraft" };
                        NextId = Math.Max(NextId, cur.Id + 1);
                        Objects.Add(cur);
                        break;
                    case "airport":
                        string[] a = rest.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                        Airports.Add(ap = new Airport { Icao = a[0], Lat = D(a[1]), Lon = D(a[2]), Alt = D(a[3]) });
                        break;
                    case "runway": ap.Runways.Add(n); break;
                    case "helipad": ap.Helipads.Add(n); break;
                    case "parking": ap.Parkings.Add(n); break;
                    default: throw new FormatException("world file: unknown line: " + line);
                }
            }
            foreach (SimObject o in Objects)
            {
                o.Vars["IS USER SIM"] = o.Kind == "user" ? 1.0 : 0.0;
                if (o.Title.Length > 0) Models.Add(o.Title);
            }
            script.Sort((x, y) => x.Key.CompareTo(y.Key));
        }

        /// <summary>A path in the world file, relative to the world file's folder.</summary>
        string Rel(string p) => System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path)), p);

        internal static double D(string s) => double.Parse(s, CultureInfo.InvariantCulture);

        internal static object Value(string s) =>
            double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d
            : s.Equals("true", StringComparison.OrdinalIgnoreCase) ? 1.0
            : s.Equals("false", StringComparison.OrdinalIgnoreCase) ? (object)0.0 : s;

        internal static double ToNum(object v) => v is double d ? d : v is string s && Value(s) is double e ? e : 0;

        public SimObject Find(uint id) => Objects.FirstOrDefault(o => o.Id == (id == 0 ? 1 : id));

        public Airport Airport(string icao) => Airports.FirstOrDefault(a => a.Icao.Equals(icao, StringComparison.OrdinalIgnoreCase));

        public string Resolve(string file) =>
            System.IO.Path.IsPathRooted(file) || Flights == null ? System.IO.Path.GetFullPath(file) : System.IO.Path.Combine(Flights, file);

        public void Attach(SimConnect c)
        {
            Connections.Add(c);
            if (timer == null) timer = new Timer(Tick, null, 50, Timeout.Infinite);
        }

        public void Detach(SimConnect c)
        {
            Connections.Remove(c);
            if (Menu?.conn == c) Menu = null;
            if (Connections.Count == 0 && timer != null)
            {
                timer.Dispose();
                timer = null;
            }
        }

        /// <summary>
        /// The world moves only on this 50 ms timer and only while some connection is attached;
        /// nothing flies or drifts on its own as in the real simulator, and script times count from
        /// when this world was loaded.
        /// </summary>
        void Tick(object state)
        {
            lock (StandIn.Sync)
            {
                if (timer == null) return;
                try
                {
                    while (scriptIndex < script.Count && script[scriptIndex].Key * 1000 <= Now)
                        Run(script[scriptIndex++].Value);
                    foreach (SimConnect c in Connections.ToArray()) c.Periodic(Now);
                }
                catch (Exception e)
                {
                    StandIn.Write("!! " + e.Message);
                }
                timer?.Change(50, Timeout.Infinite);
            }
        }

        // ---- script commands ----------------------------------------------------------------

        public void Run(string command)
        {
            StandIn.Write("script: " + command);
            int s = command.IndexOf(' ');
            string verb = (s < 0 ? command : command.Substring(0, s)).ToLowerInvariant(), rest = s < 0 ? "" : command.Substring(s + 1).Trim();
            string[] w = rest.Split(new[] { ' ' }, 2);
            uint arg = w.Length > 1 && uint.TryParse(w[1], out uint u) ? u : 0;
            switch (verb)
            {
                case "set":
                    SimObject o = User;
                    if (char.IsDigit(rest[0]))
                    {
                        o = Find(uint.Parse(w[0]));
                        rest = w[1];
                    }
                    int eq = rest.IndexOf('=');
                    o.Vars[rest.Substring(0, eq).Trim()] = Value(rest.Substring(eq + 1).Trim());
                    break;
                case "event":
                    SystemEvent(w[0], arg, w.Length > 1 ? w[1] : "");
                    break;
                case "simevent":
                    foreach (SimConnect c in Connections) c.SimEvent(w[0], arg);
                    break;
                case "key":
                    foreach (SimConnect c in Connections) c.InputEvent(rest);
                    break;
                case "menu":
                    if (Menu == null) throw new InvalidOperationException("no menu open");
                    var m = Menu.Value;
                    Menu = null;
                    m.conn.SendEvent(m.ev, SimConnect.SIMCONNECT_UNUSED, uint.Parse(rest) - 1);
                    break;
                // Rather than capturing the view, this writes a plain sky-blue 320 by 200 bitmap
                // named after the local time, and only when the world file names a capture folder;
                // connections get CAPTURE_SCREENSHOT either way.
                case "screenshot":
                    if (Capture != null)
                    {
                        Directory.CreateDirectory(Capture);
                        string file = System.IO.Path.Combine(Capture, DateTime.Now.ToString("yyyy-M-d-H-m-s") + ".bmp");
                        using (Bitmap b = new Bitmap(320, 200))
                        {
                            using (Graphics g = Graphics.FromImage(b)) g.Clear(Color.SkyBlue);
                            b.Save(file, ImageFormat.Bmp);
                        }
                        StandIn.Write("capture written: " + file);
                    }
                    foreach (SimConnect c in Connections) c.SimEvent("CAPTURE_SCREENSHOT", 0);
                    break;
                case "quit":
                    Quit = true;
                    foreach (SimConnect c in Connections.ToArray()) c.SendQuit();
                    break;
                default:
                    throw new FormatException("unknown script command: " + command);
            }
        }

        /// <summary>Sends a system event to every subscriber; state events also set the state.</summary>
        public void SystemEvent(string name, uint data, string file)
        {
            if (States.ContainsKey(name)) States[name] = data;
            if (name.Equals("FlightPlanActivated", StringComparison.OrdinalIgnoreCase)) FlightPlan = file;
            if (name.Equals("FlightPlanDeactivated", StringComparison.OrdinalIgnoreCase)) FlightPlan = "";
            foreach (SimConnect c in Connections) c.SystemEvent(name, data, file);
        }

        // ---- places -------------------------------------------------------------------------

        /// <summary>Great-circle distance in metres.</summary>
        public static double Distance(double lat1, double lon1, double lat2, double lon2)
        {
            double r = Math.PI / 180, dLat = (lat2 - lat1) * r, dLon = (lon2 - lon1) * r;
            double h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1 * r) * Math.Cos(lat2 * r) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return 2 * 6371000 * Math.Asin(Math.Min(1, Math.Sqrt(h)));
        }

        /// <summary>Place of a parking spot: the airport's place moved by bias x (east) and z (north) in metres.</summary>
        public static double[] ParkingPlace(Airport a, double[] p)
        {
            double m = 1 / (Math.PI / 180 * 6378137.0), lat = a.Lat + p[1] * m;
            return new[] { lat, a.Lon + p[0] * m / Math.Cos(lat * Math.PI / 180) };
        }

        /// <summary>The point at fraction progress along the plan's waypoints (lat, lon, alt ft), or null.</summary>
        public static double[] AlongPlan(string planFile, double progress)
        {
            try
            {
                // Only the WorldPosition elements of the plan are read; the point is a straight
                // blend of latitude, longitude and altitude between two waypoints, with progress
                // shared out by great-circle leg lengths, and any read or parse failure gives
                // null.
                List<double[]> pts = Regex.Matches(File.ReadAllText(planFile), @"<WorldPosition>([^<]*)</WorldPosition>").Cast<Match>()
                    .Select(m => m.Groups[1].Value.Split(',')).Select(p => new[] { Dms(p[0]), Dms(p[1]), D(p[2].Trim()) }).ToList();
                if (pts.Count == 0) return null;
                double total = 0;
                for (int i = 1; i < pts.Count; i++) total += Distance(pts[i - 1][0], pts[i - 1][1], pts[i][0], pts[i][1]);
                double left = Math.Max(0, Math.Min(1, progress)) * total;
                for (int i = 1; i < pts.Count; i++)
                {
                    double seg = Distance(pts[i - 1][0], pts[i - 1][1], pts[i][0], pts[i][1]);
                    if (left <= seg && seg > 0)
                        return Enumerable.Range(0, 3).Select(k => pts[i - 1][k] + (pts[i][k] - pts[i - 1][k]) * left / seg).ToArray();
                    left -= seg;
                }
                return pts[pts.Count - 1];
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>N47° 30' 36.00" → 47.51; S and W are negative.</summary>
        static double Dms(string s)
        {
            s = s.Trim();
            double[] n = Regex.Matches(s, @"\d+(\.\d+)?").Cast<Match>().Select(m => D(m.Value)).ToArray();
            double v = n[0] + n[1] / 60 + n[2] / 3600;
            return s[0] == 'S' || s[0] == 'W' ? -v : v;
        }

        static string Dms(double v, char pos, char neg, string degFormat)
        {
            long hs = (long)Math.Round(Math.Abs(v) * 360000);
            return string.Format(CultureInfo.InvariantCulture, "{0}{1}° {2}' {3:0.00}\"", v < 0 ? neg : pos,
                (hs / 360000).ToString(degFormat), hs / 6000 % 60, hs % 6000 / 100.0);
        }

        // ---- flight files -------------------------------------------------------------------

        static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

        /// <summary>Writes the user aircraft's state as a text flight file (and a .wx beside it).</summary>
        public void SaveFlight(string file, string title, string description)
        {
            // Only a few sections get values here (title, aircraft, position, attitude, forward
            // speed, on-ground, date and time, and live weather off); a flight saved by the real
            // simulator holds far more, such as fuel, payload and systems.
            SimObject u = User;
            string F(string name) => u.Num(name).ToString("0.00######", CultureInfo.InvariantCulture);
            int t = (int)u.Num("LOCAL TIME");
            string[] lines =
            {
                "[Main]", "Title=" + title, "Description=" + description, "",
                "[Sim.0]", "Sim=" + u.Title, "",
                "[SimVars.0]",
                "Latitude=" + Dms(u.Latitude, 'N', 'S', "00"),
                "Longitude=" + Dms(u.Longitude, 'E', 'W', "000"),
                "Altitude=" + u.Altitude.ToString("+000000.00;-000000.00", CultureInfo.InvariantCulture),
                "Pitch=" + F("PLANE PITCH DEGREES"), "Bank=" + F("PLANE BANK DEGREES"), "Heading=" + F("PLANE HEADING DEGREES TRUE"),
                "ZVelBodyAxis=" + F("VELOCITY BODY Z"),
                "SimOnGround=" + (u.Num("SIM ON GROUND") != 0 ? "True" : "False"), "",
                "[EFIS]", "", "[FreeFlight]", "FirstFlightState=PREFLIGHT_GATE", "",
                "[ATC_AircraftManager]", "NumberofAircraft=0", "",
                "[ATC_MessageSystem]", "FrequencyNodes=0", "",
                "[Weather]", "UseLiveWeather=False", "",
                "[DateTimeSeason]",
                "Year=" + (int)u.Num("LOCAL YEAR"), "Day=" + (int)u.Num("LOCAL DAY OF YEAR"),
                "Hours=" + t / 3600, "Minutes=" + t / 60 % 60, "Seconds=" + t % 60,
            };
            File.WriteAllLines(file, lines, Latin1);
            File.WriteAllText(System.IO.Path.ChangeExtension(file, ".wx"), "[Weather]\r\nUseLiveWeather=False\r\n", Latin1);
        }

        /// <summary>Reads a text flight file: moves the user aircraft, sets its title and the time.</summary>
        public void LoadFlight(string file)
        {
            // Only the aircraft title, the position and attitude keys of SimVars.0 and the
            // DateTimeSeason time are read back; every other section and key is skipped.
            SimObject u = User;
            string section = "";
            int[] time = { -1, -1, -1, -1, -1 };
            string[] timeKeys = { "year", "day", "hours", "minutes", "seconds" };
            foreach (string raw in File.ReadAllLines(file, Latin1))
            {
                string line = raw.Trim();
                if (line.StartsWith("["))
                {
                    section = line.ToLowerInvariant();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string k = line.Substring(0, eq).Trim().ToLowerInvariant(), v = line.Substring(eq + 1).Trim();
                if (section == "[sim.0]" && k == "sim") u.Vars["TITLE"] = v;
                if (section == "[simvars.0]")
                {
                    string name = k == "latitude" ? "PLANE LATITUDE" : k == "longitude" ? "PLANE LONGITUDE" : k == "altitude" ? "PLANE ALTITUDE"
                        : k == "pitch" ? "PLANE PITCH DEGREES" : k == "bank" ? "PLANE BANK DEGREES" : k == "heading" ? "PLANE HEADING DEGREES TRUE"
                        : k == "zvelbodyaxis" ? "VELOCITY BODY Z" : k == "simonground" ? "SIM ON GROUND" : null;
                    if (name != null) u.Vars[name] = k.EndsWith("itude") && !k.StartsWith("alt") ? Dms(v) : Value(v);
                }
                if (section == "[datetimeseason]" && Array.IndexOf(timeKeys, k) >= 0) time[Array.IndexOf(timeKeys, k)] = int.Parse(v);
            }
            // The time changes only when Hours is given; a missing minute or second counts as 0,
            // and a missing year or day keeps the current one.
            if (time[2] >= 0)
                SetLocalTime(time[0] >= 0 ? time[0] : (int)u.Num("LOCAL YEAR"), time[1] >= 0 ? time[1] : (int)u.Num("LOCAL DAY OF YEAR"),
                    time[2] * 3600 + Math.Max(0, time[3]) * 60 + Math.Max(0, time[4]));
        }

        /// <summary>Sets the local time; zulu moves by the same amount (the zone offset stays).</summary>
        void SetLocalTime(int year, int day, int seconds)
        {
            SimObject u = User;
            double offset = u.Num("LOCAL TIME") - u.Num("ZULU TIME") + 86400 * (u.Num("LOCAL DAY OF YEAR") - u.Num("ZULU DAY OF YEAR"));
            u.Vars["LOCAL YEAR"] = (double)year;
            u.Vars["LOCAL DAY OF YEAR"] = (double)day;
            u.Vars["LOCAL TIME"] = (double)seconds;
            double z = seconds - offset;
            int zDay = day + (int)Math.Floor(z / 86400);
            u.Vars["ZULU YEAR"] = (double)year;
            u.Vars["ZULU DAY OF YEAR"] = (double)zDay;
            u.Vars["ZULU TIME"] = z - 86400 * Math.Floor(z / 86400);
        }

        /// <summary>ZULU_*_SET: sets one part of the zulu time; local time moves by the same amount.</summary>
        public void SetZulu(string part, uint value)
        {
            SimObject u = User;
            double z = u.Num("ZULU TIME"), before = z + 86400 * u.Num("ZULU DAY OF YEAR");
            if (part == "YEAR")
            {
                u.Vars["LOCAL YEAR"] = u.Num("LOCAL YEAR") + value - u.Num("ZULU YEAR");
                u.Vars["ZULU YEAR"] = (double)value;
                return;
            }
            if (part == "DAY") u.Vars["ZULU DAY OF YEAR"] = (double)value;
            if (part == "HOURS") u.Vars["ZULU TIME"] = value * 3600 + z % 3600;
            if (part == "MINUTES") u.Vars["ZULU TIME"] = Math.Floor(z / 3600) * 3600 + value * 60 + z % 60;
            double delta = u.Num("ZULU TIME") + 86400 * u.Num("ZULU DAY OF YEAR") - before, l = u.Num("LOCAL TIME") + delta;
            u.Vars["LOCAL DAY OF YEAR"] = u.Num("LOCAL DAY OF YEAR") + Math.Floor(l / 86400);
            u.Vars["LOCAL TIME"] = l - 86400 * Math.Floor(l / 86400);
        }
    }
}

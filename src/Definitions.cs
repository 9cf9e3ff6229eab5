/*
 * Loads everything the program keeps on disk when Instance is first read. Setting properties come
 * from settings.xml by reflection, the position database from positions.json, and one SQLite
 * connection is shared by the gate and logbook handlers. The rest of the program changes database
 * in memory and calls WritePositionDatabase to persist it, and WriteXML to persist settings.
 * Position and scenery helpers look entries up by guid, and GetLatStr and GetLonStr format
 * coordinates for flight files.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Newtonsoft.Json;
using WhereAreMyAircraft.Database;
using WhereAreMyAircraft.Logbook;

namespace WhereAreMyAircraft
{
    /// <summary>
    /// The profile: paths, settings (settings.xml), the position database (positions.json) and
    /// the SQLite file with gates and logbook, all under the user's config folder.
    /// </summary>
    public class Definitions
    {
        private static Definitions instance;

        /// <summary>
        /// Created on first use, so the first read of Instance does all the file and database work
        /// of the constructor.
        /// </summary>
        public static Definitions Instance
        {
            get
            {
                if (instance == null) instance = new Definitions();
                return instance;
            }
        }

        public const uint createId = uint.MaxValue;
        public static bool creationLog = false;
        public static bool TrackStartup = false;
        /// <summary>
        /// Unit conversions: feet per nautical mile, meters per nautical mile and feet per meter.
        /// </summary>
        public const double NmInFeet = 6076.12, NmInMeters = 1852, MetersInFeet = 3.28084;
        public const string flightPlanSuffix = ".FLT", configDirSuffix = "", PROCNAME = "FlightSimulator", APPNAME = "the simulator";

        public string version;
        /// <summary>
        /// The invariant culture keeps numbers and settings in one format on every system locale,
        /// so files read back as written.
        /// </summary>
        public CultureInfo numberFormat = CultureInfo.InvariantCulture;
        public CultureInfo culture = CultureInfo.InvariantCulture;
        public string documentsPath;
        public string simDocumentsPath;
        public string wamaDocumentsPath;
        public string screenshotsDocumentsPath;
        public string configPath;
        public string tempKmzFile;
        public PositionDatabase database;
        public GateInfoDbHandler gateinfo;
        public LogBookDbHandler logBook;
        private SQLiteConnection dbConnection;

        /// <summary>
        /// Built on each read, so it follows a changed ScreenshotsFolder.
        /// </summary>
        public DirectoryInfo screenshotsDir => new DirectoryInfo(ScreenshotsFolder);

        // Settings: every property with a Category is saved in settings.xml.
        [Category("General")] public bool AsObjects { get; set; } = false;
        [Category("General")] public bool ShowDuplicates { get; set; } = false;
        [Category("General")] public bool DisableSpeedCheck { get; set; } = false;
        [Category("General")] public bool SaveAvatarPos { get; set; } = false;
        [Category("General")] public string DefaultReplacement { get; set; } = "Generic Airliner";
        [Category("General")] public string AlternateDataBasePath { get; set; } = "";
        [Category("General")] public bool LogFlights { get; set; } = true;
        [Category("General")] public bool LogRoutes { get; set; } = true;
        [Category("General")] public double MinDuration { get; set; } = 2.0;            // minutes
        [Category("General")] public int WaypointSeconds { get; set; } = 30;
        [Category("General")] public bool AutoSaveFlight { get; set; } = false;
        [Category("General")] public int AutoSaveFlightInterval { get; set; } = 10;     // minutes
        [Category("General")] public bool CropScreenshots { get; set; } = false;
        [Category("General")] public bool KeepOriginalScreenshots { get; set; } = false;
        /// <summary>
        /// Like every default here, this holds only until the constructor reads a saved value from
        /// settings.xml.
        /// </summary>
        [Category("General")] public string ScreenshotsFolder { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);

        // Time machine distances in nautical miles
        [Category("Time machine")] public long MaxAcceleration { get; set; } = 16;
        [Category("Time machine")] public double WaypointDistanceFrom { get; set; } = 5.0;
        [Category("Time machine")] public double WaypointDistanceTo { get; set; } = 10.0;
        [Category("Time machine")] public bool MonitorCrossTrack { get; set; } = false;
        [Category("Time machine")] public double CrossTrackDistance { get; set; } = 2.0;
        [Category("Time machine")] public double CrossTrackDistanceMin { get; set; } = 1.0;
        [Category("Time machine")] public double AutostartDistanceDeparture { get; set; } = 10.0;
        [Category("Time machine")] public double AutostartDistanceArrival { get; set; } = 20.0;
        [Category("Time machine")] public bool AutoPause { get; set; } = false;
        [Category("Time machine")] public double PauseDistance { get; set; } = 15.0;
        [Category("Time machine")] public bool ShowAccelerationNotice { get; set; } = true;

        [Category("Earth viewer")] public int GeLiveInterval { get; set; } = 5;          // seconds
        [Category("Earth viewer")] public bool GeAutoStart { get; set; } = true;
        [Category("Earth viewer")] public bool GeFollowMe { get; set; } = false;
        [Category("Earth viewer")] public double GeFollowAltitude { get; set; } = 10.0;

        // Toggles of the main window
        [Category("Toggles")] public bool Autostart { get; set; } = false;
        [Category("Toggles")] public bool Autowarp { get; set; } = false;
        [Category("Toggles")] public bool Autosave { get; set; } = false;
        [Category("Toggles")] public bool Autominimize { get; set; } = false;
        [Category("Toggles")] public bool TimeMachine { get; set; } = false;
        [Category("Toggles")] public bool ChangeTime { get; set; } = false;
        [Category("Toggles")] public bool ZuluTime { get; set; } = false;

        public Definitions()
        {
            version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            simDocumentsPath = documentsPath;
            wamaDocumentsPath = Path.Combine(documentsPath, "WhereAreMyAircraft");
            screenshotsDocumentsPath = Path.Combine(wamaDocumentsPath, "Screenshots");
            configPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WhereAreMyAircraft" + configDirSuffix);
            tempKmzFile = Path.Combine(configPath, "temp.kmz");
            // CreateDirectory also creates missing parents, here the program's documents folder,
            // and does nothing for folders that already exist.
            Directory.CreateDirectory(screenshotsDocumentsPath);
            Directory.CreateDirectory(configPath);

            string settingsFile = Path.Combine(configPath, "settings.xml");
            // Without settings.xml every setting keeps its default.
            if (File.Exists(settingsFile))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(settingsFile);
                // Each setting is read from the root's child element of the same name; a missing
                // element keeps the default.
                foreach (PropertyInfo p in SettingProperties())
                {
                    XmlElement e = doc.DocumentElement[p.Name];
                    // Convert.ChangeType parses with the invariant culture:
                    // <MinDuration>2.5</MinDuration> gives 2.5 and True gives true. A value that
                    // does not parse throws out of the constructor.
                    if (e != null) p.SetValue(this, Convert.ChangeType(e.InnerText, p.PropertyType, culture));
                }
            }

            string positionsFile = Path.Combine(configPath, "positions.json");
            // A file holding only null deserializes to null, which the next line replaces with an
            // empty database, as it does when the file is missing.
            if (File.Exists(positionsFile)) database = JsonConvert.DeserializeObject<PositionDatabase>(File.ReadAllText(positionsFile));
            if (database == null) database = new PositionDatabase();

            dbConnection = new SQLiteConnection("Data Source=" + Path.Combine(configPath, "WhereAreMyAircraft.sqlite"));
            // Kept open until CloseDatabase; both handlers create their tables on this connection.
            dbConnection.Open();
            gateinfo = new GateInfoDbHandler(dbConnection);
            logBook = new LogBookDbHandler(dbConnection);
        }

        private IEnumerable<PropertyInfo> SettingProperties()
        {
            // Only properties marked with a Category count as settings; other public members are
            // not saved.
            return GetType().GetProperties().Where(p => p.IsDefined(typeof(CategoryAttribute), false));
        }

        public void WriteXML()
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            // The whole file is rewritten with every setting, so the constructor finds each one on
            // the next start.
            using (XmlWriter w = XmlWriter.Create(Path.Combine(configPath, "settings.xml"), settings))
            {
                w.WriteStartElement("Settings");
                foreach (PropertyInfo p in SettingProperties())
                {
                    // Written with the same culture the constructor parses with: a bool becomes
                    // True or False and 2.0 becomes 2, and both read back.
                    w.WriteElementString(p.Name, Convert.ToString(p.GetValue(this), culture));
                }
                w.WriteEndElement();
            }
        }

        public void WritePositionDatabase(bool hint)
        {
            // The whole database is serialized on every call; there is no partial update.
            File.WriteAllText(Path.Combine(configPath, "positions.json"), JsonConvert.SerializeObject(database, Newtonsoft.Json.Formatting.Indented));
            // hint only adds the short confirmation message.
            if (hint) new Helpers.TimedMessage("Positions saved", 1).ShowDialog();
        }

        public void CloseDatabase()
        {
            // The handlers share this connection, so none of them can be used after it closes.
            dbConnection.Close();
        }

        public void logIt(string text)
        {
            // Each call appends one line, stamped to the second, to the log file in the config
            // folder.
            File.AppendAllText(Path.Combine(configPath, "WhereAreMyAircraft.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", culture) + " " + text + Environment.NewLine);
        }

        /// <summary>
        /// 47.51 gives N47° 30' 36.00", as SavedSimText and SavedSimXml read it back.
        /// </summary>
        public string GetLatStr(double lat)
        {
            // The sign picks the letter and the absolute value is formatted, so -33.9 gives S33°
            // 54' 0.00" and 0 gives N.
            return (lat < 0 ? "S" : "N") + DegreesMinutesSeconds(Math.Abs(lat), "00");
        }

        /// <summary>
        /// 8.55 gives E008° 33' 0.00".
        /// </summary>
        public string GetLonStr(double lon)
        {
            // Degrees are padded to three digits here, against two for latitude.
            return (lon < 0 ? "W" : "E") + DegreesMinutesSeconds(Math.Abs(lon), "000");
        }

        private string DegreesMinutesSeconds(double value, string degreeFormat)
        {
            // Rounded to hundredths of a second first, so 8.1 gives 6' 0.00" and not 5' 60.00".
            long hundredths = (long)Math.Round(value * 360000);
            // Example for 47.51: 17103600 hundredths give 47 degrees, and the remainder of 183600
            // gives 30 minutes.
            long degrees = hundredths / 360000;
            long minutes = hundredths % 360000 / 6000;
            // 6000 divides 360000, so this is the remainder within the minute: 3600 hundredths, or
            // 36.00 seconds.
            double seconds = hundredths % 6000 / 100.0;
            return degrees.ToString(degreeFormat, culture) + "° " + minutes.ToString(culture) + "' " + seconds.ToString("F2", culture) + "\"";
        }

        public bool isProcessRunning(string name)
        {
            // The name is given without the .exe extension, as Process.GetProcessesByName expects.
            return Process.GetProcessesByName(name).Length > 0;
        }

        /// <summary>
        /// Copies a GeoLocation into a new LIVE position with a fresh upper-case guid and the
        /// current time; it does not add the position to the database.
        /// </summary>
        private AircraftPosition NewPosition(GeoLocation loc)
        {
            AircraftPosition pos = new AircraftPosition();
            pos.guid = Guid.NewGuid().ToString().ToUpper();
            pos.title = loc.Title;
            pos.latitude = loc.Latitude;
            pos.longitude = loc.Longitude;
            pos.altitude = loc.Altitude;
            pos.pitch = loc.Pitch;
            pos.bank = loc.Bank;
            pos.heading = loc.Heading;
            pos.speed = loc.Speed;
            pos.wingspan = loc.Wingspan;
            pos.onGround = loc.OnGround;
            pos.timestamp = DateTime.Now;
            pos.type = DATABASE_POSITION_TYPE.LIVE;
            return pos;
        }

        /// <summary>
        /// Saves where the aircraft stands and has the simulator save its flight. The new
        /// position is the LIVE one of its title; earlier LIVE ones become PERSIST. Nothing is
        /// added when this aircraft is already saved at this very place.
        /// </summary>
        public bool AddPositionToDataBase(GeoLocation loc)
        {
            if (loc == null) return false;
            foreach (AircraftPosition p in database.positions)
            {
                // A match on title and on a location that GeoLocation.Equals accepts stops here,
                // before the flight is saved.
                if (string.Equals(p.title, loc.Title) && p.GetLoc().Equals(loc)) return false;
            }
            AircraftPosition pos = NewPosition(loc);
            foreach (AircraftPosition p in database.positions)
            {
                // Demoting before adding leaves the new position as the only LIVE one of its
                // title.
                if (p.type == DATABASE_POSITION_TYPE.LIVE && string.Equals(p.title, pos.title)) p.type = DATABASE_POSITION_TYPE.PERSIST;
            }
            database.positions.Add(pos);
            // The list is changed in memory only; this method does not call WritePositionDatabase.
            MainDialog.Instance.SaveFlightForPosition(pos, false);
            return true;
        }

        public void AddDefaultToDataBase(GeoLocation loc)
        {
            if (loc == null) return;
            // Replaces any earlier default vehicle, while its title joins defaultTitles only once.
            database.defaultVehicle = NewPosition(loc);
            MainDialog.Instance.SaveFlightForPosition(database.defaultVehicle, true);
            if (!database.defaultTitles.Contains(loc.Title)) database.defaultTitles.Add(loc.Title);
        }

        public bool IsDefaultVehicle(string title)
        {
            // Compares against every title ever saved as a default, not only the current default
            // vehicle.
            return database.defaultTitles.Contains(title);
        }

        public void UpateTime(string guid)
        {
            AircraftPosition pos = database.positions.Find(p => p.guid == guid);
            if (pos == null) return;
            // A new timestamp moves the position to the front of the newest-first order; an
            // unknown guid changes nothing.
            pos.timestamp = DateTime.Now;
            WritePositionDatabase(false);
        }

        public Scene GetScene(string guid)
        {
            return database.scenes.Find(s => s.guid == guid);
        }

        public Scene GetSceneByTitle(string title)
        {
            // Titles may repeat; the first scene in list order wins.
            return database.scenes.Find(s => s.title == title);
        }

        public Scene AddSceneToDataBase(string title)
        {
            Scene scene = new Scene();
            // Scenes get an upper-case guid like positions, start active and are written to disk
            // at once.
            scene.guid = Guid.NewGuid().ToString().ToUpper();
            scene.title = title;
            scene.active = true;
            database.scenes.Add(scene);
            WritePositionDatabase(false);
            return scene;
        }

        public ObjectPosition AddSceneryToDataBase(string sceneGuid, GeoLocation loc)
        {
            ObjectPosition o = new ObjectPosition();
            o.guid = Guid.NewGuid().ToString().ToUpper();
            o.title = loc.Title;
            o.latitude = loc.Latitude;
            o.longitude = loc.Longitude;
            o.altitude = loc.Altitude;
            o.pitch = loc.Pitch;
            o.bank = loc.Bank;
            o.heading = loc.Heading;
            // sceneGuid must name an existing scene, since GetScene gives null otherwise. Only
            // position and angles are copied, so the flags stay false.
            GetScene(sceneGuid).scenery.Add(o);
            WritePositionDatabase(false);
            return o;
        }

        public ObjectPosition GetSceneryObject(string guid)
        {
            foreach (Scene s in database.scenes)
            {
                // The first match in scene order is returned.
                ObjectPosition o = s.scenery.Find(x => x.guid == guid);
                if (o != null) return o;
            }
            return null;
        }

        public void UpdateSceneryInDataBase(string guid, GeoLocation loc)
        {
            ObjectPosition o = GetSceneryObject(guid);
            if (o == null) return;
            o.latitude = loc.Latitude;
            o.longitude = loc.Longitude;
            o.altitude = loc.Altitude;
            // Pitch and bank are left as they were.
            o.heading = loc.Heading;
            WritePositionDatabase(false);
        }

        public void RemoveStaticObjectFromDataBase(string guid)
        {
            foreach (Scene s in database.scenes)
            {
                // Removes the object from every scene that holds it; the file is written even when
                // nothing matched.
                s.scenery.RemoveAll(x => x.guid == guid);
            }
            WritePositionDatabase(false);
        }

        /// <summary>
        /// The weight in pounds last given to objects of this title, 100 when none was.
        /// </summary>
        public double GetSimoWeight(string title)
        {
            double weight;
            return database.simoWeights.TryGetValue(title, out weight) ? weight : 100;
        }

        public void AddSimoWeight(string title, double weight)
        {
            // A later weight for the same title replaces the earlier one.
            database.simoWeights[title] = weight;
            WritePositionDatabase(false);
        }

        public void AddEntryToLogbook(LogEntry entry)
        {
            // Logbook writes go straight to the SQLite handler, not to positions.json.
            logBook.AddEntry(entry);
        }

        public void AddScreenshotToLogbook(LogEntry entry, ScreenShot shot)
        {
            logBook.AddScreenshot(entry, shot);
        }
    }
}

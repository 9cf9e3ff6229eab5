/*
 * Runs the scenery scan against a world script and checks what reaches the SQLite database and how
 * other features use that data. Each test writes airports, runways, helipads, parking spots and a
 * user aircraft into a fresh profile. It then runs the scanner window until its status label reads
 * "Scan complete" and queries the database file or the gate data handler. The helpers go in the
 * order Start, Scan, then Rows or Connect, because the scan fills the tables the later steps read.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.FlightSimulator.SimConnect;
using WhereAreMyAircraft.Database;
using Xunit;

namespace WhereAreMyAircraft.Tests
{
    public class AirportTests
    {
        /// <summary>
        /// Each airport line opens a block, and the runway, helipad and parking lines below it
        /// belong to that airport until the next airport line, as the LSGG rows in the assertions
        /// show.
        /// </summary>
        const string Airports = @"
airport LSZH 47.4582 8.5481 432
runway 47.4633 8.5350 432 138 3300 60
runway 47.4573 8.5577 432 273.4 3700 60
helipad 47.4540 8.5620 432 0 20 20
helipad 47.4541 8.5621 432 90 20 20
parking 150 -200 270 12 1 0 1
parking 260 -120 180 30 10 12 3
airport LSGG 46.2381 6.1089 430
runway 46.2381 6.1089 430 93 3900 50
helipad 46.2330 6.1000 430 90 25 25
parking -300 150 130 30 10 0 1
";
        const string User = @"
sim Test Sim
user
TITLE = Cessna
PLANE LATITUDE = 47.4564
PLANE LONGITUDE = 8.5501
PLANE ALTITUDE = 1417
SIM ON GROUND = 1
ESTIMATED CRUISE SPEED = 120
SIMULATION RATE = 1
ZULU YEAR = 2024
ZULU DAY OF YEAR = 172
ZULU TIME = 36000
LOCAL YEAR = 2024
LOCAL DAY OF YEAR = 172
LOCAL TIME = 43200
";

        /// <summary>
        /// Returns the profile folder so a test can rewrite the world later without creating
        /// another profile.
        /// </summary>
        static string Start(string world)
        {
            StandIn.Reset();
            string dir = TestEnv.NewProfile();
            TestEnv.World(dir, world);
            return dir;
        }

        static void Scan()
        {
            SceneryScanner s = new SceneryScanner();
            s.Show();
            // Reads the status label by reflection for up to 8 s, so a scan that ends on any other
            // text fails here rather than in the queries.
            Assert.True(TestEnv.Pump(() => ((Label)TestEnv.Get(s, "lblStatus")).Text == "Scan complete", 8000));
            s.Close();
        }

        static List<string> Rows(string sql)
        {
            List<string> rows = new List<string>();
            // Every row is the columns' text joined with "|", the format the assertions compare
            // against; the database file is the one in the current profile's config folder.
            using (SQLiteConnection c = new SQLiteConnection("Data Source=" + Path.Combine(Definitions.Instance.configPath, "WhereAreMyAircraft.sqlite")))
            {
                c.Open();
                using (SQLiteDataReader r = new SQLiteCommand(sql, c).ExecuteReader())
                    while (r.Read())
                        rows.Add(string.Join("|", Enumerable.Range(0, r.FieldCount).Select(i => r[i].ToString())));
            }
            return rows;
        }

        [Fact]
        public void ScanStoresAirportsRunwaysAndGates()
        {
            TestEnv.NewProfile();
            SceneryScanner none = new SceneryScanner();
            none.Show();
            // With a fresh profile and no world written yet, the scanner reports no connection
            // within 3 s instead of scanning.
            Assert.True(TestEnv.Pump(() => ((Label)TestEnv.Get(none, "lblStatus")).Text == "No connection to the simulator", 3000));
            none.Close();

            Start(User + Airports);
            Scan();

            Assert.Equal(new[] { "LSGG", "LSZH" }, Rows("SELECT icao FROM airports ORDER BY icao"));
            // Lengths are stored in feet from the metres in the script: 3300 / 0.3048 = 10826.772,
            // 3700 gives 12139.108, 3900 gives 12795.276. Each runway keeps one id, its heading
            // rounded to tens: 138 gives 14, 273.4 gives 27, 93 gives 9.
            Assert.Equal(new[] { "LSGG|9|12795.276", "LSZH|14|10826.772", "LSZH|27|12139.108" },
                Rows("SELECT icao, rwid, round(length, 3) FROM runways ORDER BY icao, rwid"));
            // Helipads are numbered per airport. In these rows the fifth parking value picks the
            // prefix (1 PARKING, 10 GATE), the sixth a suffix (12 GATE_A, 0 none) and the seventh
            // the number, so names without a suffix end in a space.
            Assert.Equal(new[] { "LSGG|GATE 1 ", "LSGG|Helipad 1", "LSZH|GATE 3 GATE_A", "LSZH|Helipad 1", "LSZH|Helipad 2", "LSZH|PARKING 1 " },
                Rows("SELECT airport, name FROM gates ORDER BY airport, name"));
        }

        static MainDialog Connect()
        {
            MainDialog d = MainDialog.Instance;
            d.WindowState = FormWindowState.Minimized;
            TestEnv.Click(d, "buttonLoad_Click");
            // Waits up to 8 s for the user data loop to show up in the log, the point from which
            // these tests expect objects to be created.
            Assert.True(TestEnv.Pump(() => StandIn.Log.Any(l => l.Contains("USER_DATA_LOOP")), 8000));
            return d;
        }

        [Fact]
        public void ObjectAtGateIsPlacedOnAScannedGate()
        {
            Start(User + "model Cargo Pallet\n" + Airports);
            Scan();
            Scene apron = new Scene { guid = "S1", title = "LSZH apron", active = true };
            apron.scenery.Add(new ObjectPosition { guid = "O1", title = "Cargo Pallet", latitude = 47.457, longitude = 8.551, atGate = true });
            Definitions.Instance.database.scenes.Add(apron);
            Connect();

            // The object is marked atGate, so it is created on a scanned LSZH gate rather than at
            // its stored position. Exactly one gate must end up occupied, and the created object
            // must match that gate's coordinates to six decimals.
            Assert.True(TestEnv.Pump(() => StandIn.Objects().Any(o => o.Kind == "object"), 5000));
            SimObject placed = StandIn.Objects().Single(o => o.Kind == "object");
            GateInformation gate = Definitions.Instance.gateinfo.GetGatesForAirport("LSZH").Single(g => g.occupied);
            Assert.Equal(gate.latitude, placed.Latitude, 6);
            Assert.Equal(gate.longitude, placed.Longitude, 6);
        }

        [Fact]
        public void DestinationsListScannedAirportsAndRefreshFromTheSimulator()
        {
            Start(User + Airports);
            Scan();
            // XXXX exists only in the database, not in the world script, so the simulator knows
            // nothing of it.
            Definitions.Instance.gateinfo.AddAirport(new AirportInformation { icao = "XXXX", latitude = 47.6, longitude = 8.6 });
            MainDialog d = Connect();
            // The time column needs the cruise speed of 120 from the world, so the list is read
            // only after that speed has arrived.
            Assert.True(TestEnv.Pump(() => ((GeoLocation)TestEnv.Get(d, "userPosition")).CruiseSpeed > 0, 5000));

            List<string> listed = null, refreshed = null;
            Timer t = new Timer { Interval = 50 };
            // Polls every 50 ms while the finder window is up. The first time the refresh button
            // is enabled, it records the list and clicks refresh. The next time, it records the
            // refreshed list, stops itself and closes the window.
            t.Tick += (s, e) =>
            {
                DestinationFinder f = (DestinationFinder)TestEnv.Get(d, "myDestFinderWindow");
                if (f == null || !f.Visible || !((Button)TestEnv.Get(f, "buttonRefresh")).Enabled) return;
                List<string> rows = ((ListView)TestEnv.Get(f, "lvAirports")).Items.Cast<ListViewItem>()
                    .Select(i => string.Join(" ", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(c => c.Text))).ToList();
                if (listed == null)
                {
                    listed = rows;
                    TestEnv.Call(f, "buttonRefresh_Click", null, System.EventArgs.Empty);
                }
                else
                {
                    refreshed = rows;
                    t.Stop();
                    f.Close();
                }
            };
            t.Start();
            TestEnv.Click(d, "ibDestinations_Click");

            // Rows are sorted by distance in nm, with the time at 120 kt: 8.9 / 120 h is about 4.5
            // min, shown as 0:04, and 124.1 / 120 h is 1 h 2 min. After refreshing from the
            // simulator only the world's airports remain, so XXXX drops out.
            Assert.Equal(new[] { "LSZH 0.1 0:00", "XXXX 8.9 0:04", "LSGG 124.1 1:02" }, listed);
            Assert.Equal(new[] { "LSZH 0.1 0:00", "LSGG 124.1 1:02" }, refreshed);
        }

        [Fact]
        public void ClosestAirportIsWithinTheLimitAndRescanReplacesOneAirport()
        {
            string dir = Start(User + Airports);
            Scan();
            GateInfoDbHandler db = Definitions.Instance.gateinfo;
            Assert.Equal("LSZH", db.GetClosestAirport(new GeoLocation(47.52, 8.55), 5).icao);   // 3.7 nm
            Assert.Null(db.GetClosestAirport(new GeoLocation(47.55, 8.55), 5));                 // 5.5 nm
            Assert.Equal("LSGG", db.GetClosestAirport(new GeoLocation(46.5, 6.5), 200).icao);

            StandIn.Reset();
            // The new world holds only LSZH, with one runway and one parking spot, so the rows
            // below show what the single-airport update replaced.
            TestEnv.World(dir, User + "airport LSZH 47.4582 8.5481 432\nrunway 47.4633 8.5350 432 138 3300 60\nparking 150 -200 270 12 11 0 7\n");
            MsfsSceneryHandler h = new MsfsSceneryHandler();
            // The LSZH update is requested from the StartupComplete handler, and SceneryScanned
            // marks its end.
            h.StartupComplete += (s, e) => h.UpdateAirportData(new AirportInformation { icao = "LSZH", latitude = 47.4582, longitude = 8.5481 });
            bool done = false;
            h.SceneryScanned += icao => done = true;
            h.Show();
            Assert.True(TestEnv.Pump(() => done, 5000));

            // LSZH's second runway, its helipads and its old gates are replaced by the new rows
            // while LSGG keeps everything, so the update touches only the airport it was given.
            Assert.Equal(new[] { "LSGG|9", "LSZH|14" }, Rows("SELECT icao, rwid FROM runways ORDER BY icao"));
            Assert.Equal(new[] { "LSGG|GATE 1 ", "LSGG|Helipad 1", "LSZH|DOCK 7 " }, Rows("SELECT airport, name FROM gates ORDER BY airport, name"));
            Assert.Equal(new[] { "LSGG", "LSZH" }, Rows("SELECT icao FROM airports ORDER BY icao"));

            // the same handler lists the airports again, then scans them: LSZH is known from the update
            bool listed = false;
            h.AirportsCollcted += (s, e) => listed = true;
            h.GetAllAirports();
            Assert.True(TestEnv.Pump(() => listed, 5000));
            done = false;
            h.ScanScenery();
            Assert.True(TestEnv.Pump(() => done, 5000));
            h.StopScanning();
            // LSGG is not in the current world, so the full scan drops its runways and gates,
            // while LSZH keeps the rows from the update.
            Assert.Equal(new[] { "LSZH|14" }, Rows("SELECT icao, rwid FROM runways ORDER BY icao"));
            Assert.Equal(new[] { "LSZH|DOCK 7 " }, Rows("SELECT airport, name FROM gates ORDER BY airport, name"));
        }
    }
}

/*
 * Checks the KML export of saved and live aircraft positions and the live view loop. The tests
 * make the dialog write KML or KMZ, then load the XML back with Kml and compare element texts
 * gathered by All. Dismisser closes every modal window opened during a test and keeps its text, so
 * message boxes do not block. Connect and Plan build a world with a user aircraft and an optional
 * flight plan file. The live tests drive the one-second loop either through the starter window's
 * toggle or by calling the data handler directly with a GE_ONE_SECOND_LOOP message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using Microsoft.FlightSimulator.SimConnect;
using WhereAreMyAircraft.Database;
using Xunit;

namespace WhereAreMyAircraft.Tests
{
    public class KmlTests
    {
        /// <summary>Closes the modal windows that open meanwhile (message boxes, timed messages) and keeps their texts.</summary>
        internal sealed class Dismisser : IDisposable
        {
            public readonly List<string> Texts = new List<string>();
            /// <summary>
            /// A Windows Forms timer ticks on the UI thread even while a modal window runs its own
            /// message loop, which lets it close windows opened by the code under test.
            /// </summary>
            private readonly Timer timer = new Timer();

            public Dismisser(int everyMs = 50)
            {
                timer.Interval = everyMs;
                timer.Tick += (s, e) =>
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                    {
                        // Joins the texts of the window's top controls with "|" and appends
                        // msgbox_text when the form type has that field, so forms that keep their
                        // message there are captured too.
                        Texts.Add(string.Join("|", f.Controls.Cast<Control>().Select(c => c.Text)) + f.GetType().GetField("msgbox_text", TestEnv.All)?.GetValue(f));
                        f.Close();
                    }
                };
                timer.Start();
            }

            /// <summary>
            /// Disposing stops the timer; windows opened after that are no longer closed.
            /// </summary>
            public void Dispose() => timer.Dispose();
        }

        /// <summary>A flight plan file with waypoints WP0.. at these latitudes, longitude 8, 1000 ft.</summary>
        internal static string Plan(string dir, params double[] lats)
        {
            Definitions p = Definitions.Instance;
            string file = Path.Combine(dir, "plan.pln");
            // Each waypoint gets a WorldPosition of latitude, longitude 8 and +001000.00 ft,
            // formatted by Definitions' own latitude and longitude writers.
            File.WriteAllText(file, "<SimBase.Document><FlightPlan.FlightPlan>" + string.Concat(lats.Select((lat, i) =>
                "<ATCWaypoint id=\"WP" + i + "\"><WorldPosition>" + p.GetLatStr(lat) + "," + p.GetLonStr(8) + ",+001000.00</WorldPosition></ATCWaypoint>"))
                + "</FlightPlan.FlightPlan></SimBase.Document>");
            return file;
        }

        /// <summary>Writes the world (SECOND requests every 100 ms), connects and waits for the user loop.</summary>
        internal static MainDialog Connect(string dir, string world)
        {
            StandIn.Reset();
            // 3280.84 ft is 1000 m, the altitude the live KML coordinates show for the user.
            TestEnv.World(dir, "second 100\nuser\nTITLE = Cessna\nPLANE LONGITUDE = 8\nPLANE ALTITUDE = 3280.84\nSIMULATION RATE = 1\n" + world);
            MainDialog d = MainDialog.Instance;
            d.WindowState = FormWindowState.Minimized;
            TestEnv.Click(d, "buttonLoad_Click");
            Assert.True(TestEnv.Pump(() => d.userPosition != null, 5000));
            return d;
        }

        private static XmlDocument Kml(string file)
        {
            XmlDocument doc = new XmlDocument();
            // A .kmz is a zip archive, and the KML is read from its doc.kml entry.
            if (file.EndsWith(".kmz"))
                using (ZipArchive zip = ZipFile.OpenRead(file))
                    doc.Load(zip.GetEntry("doc.kml").Open());
            else
                doc.Load(file);
            return doc;
        }

        private static string[] All(XmlDocument doc, string name)
        {
            return doc.GetElementsByTagName(name).Cast<XmlNode>().Select(n => n.InnerText).ToArray();
        }

        [Fact]
        public void ExportWritesTheSelectedAircraftIntoAKmz()
        {
            TestEnv.NewProfile();
            Definitions p = Definitions.Instance;
            MainDialog d = MainDialog.Instance;
            d.WindowState = FormWindowState.Minimized;
            using (Dismisser shown = new Dismisser())
            {
                // nothing saved, nothing selected: nothing happens
                TestEnv.Click(d, "buttonGoogleEarth_Click");
                Assert.False(File.Exists(p.tempKmzFile));
                Assert.Empty(shown.Texts);

                p.database.positions.Add(new AircraftPosition { guid = "G1", title = "Piper Cub", latitude = 47.25, longitude = 8.5, altitude = 1640.42, heading = Math.PI / 2 });
                // After the reload, the added position is the one the export writes.
                d.ReloadPositionCombobox();
                TestEnv.Click(d, "buttonGoogleEarth_Click");

                XmlDocument kml = Kml(p.tempKmzFile);
                Assert.Equal("http://www.opengis.net/kml/2.2", kml.DocumentElement.NamespaceURI);
                Assert.Contains("Piper Cub", All(kml, "name"));
                // Coordinates are longitude, latitude, altitude in metres: 1640.42 ft × 0.3048 =
                // 500. The heading is stored in radians, π/2, and written as 90 degrees.
                Assert.Equal(new[] { "8.5,47.25,500" }, All(kml, "coordinates"));
                Assert.Equal("47.25", All(kml, "latitude").Single());
                Assert.Contains("90", All(kml, "heading"));
                // no viewer installed here: the file is written, the failure said, the program goes on
                Assert.Contains(shown.Texts, t => t.Contains("Opening Google Earth failed!"));
            }
        }

        [Fact]
        public void ExportWhileConnectedAddsTheActiveFlightPlan()
        {
            string dir = TestEnv.NewProfile();
            Definitions p = Definitions.Instance;
            p.database.positions.Add(new AircraftPosition { guid = "G1", title = "Piper Cub", latitude = 47.25, longitude = 8.5 });
            // The world points the simulator at a three-waypoint plan from 46 to 47 north, with
            // the user at 46.
            MainDialog d = Connect(dir, "flightplan " + Plan(dir, 46, 46.5, 47) + "\nPLANE LATITUDE = 46\n");
            using (Dismisser shown = new Dismisser())
            {
                TestEnv.Click(d, "buttonGoogleEarth_Click");
                // The export ends with a message, which the Dismisser records; waiting for it
                // means the file has been written.
                Assert.True(TestEnv.Pump(() => shown.Texts.Count > 0, 5000));
            }
            string[] coordinates = All(Kml(p.tempKmzFile), "coordinates");
            Assert.Equal("8.5,47.25,0", coordinates[0]);
            // The saved position comes first, at altitude 0. The plan follows as one line, each
            // waypoint at 1000 ft × 0.3048 = 304.8 m, and the connection stays open after
            // exporting.
            Assert.Equal("8,46,304.8 8,46.5,304.8 8,47,304.8", coordinates[1]);
            Assert.NotNull(TestEnv.Get(d, "simconnect"));
        }

        [Fact]
        public void LiveViewWritesUserAndTrafficUntilStopped()
        {
            string dir = TestEnv.NewProfile();
            Definitions p = Definitions.Instance;
            p.GeLiveInterval = 2;
            // With auto start off the window opens stopped, so the toggle alone starts and stops
            // the live loop.
            p.GeAutoStart = false;
            MainDialog d = Connect(dir, "PLANE LATITUDE = 46\naircraft\nTITLE = Airbus\nATC ID = HB-JDA\nPLANE LATITUDE = 46.1\nPLANE LONGITUDE = 8.1\n");
            string live = Path.Combine(p.configPath, "live.kml");
            KML.GoogleEarthStarter starter = new KML.GoogleEarthStarter();
            starter.Show();
            Button toggle = (Button)starter.Controls["buttonToggle"];
            Assert.StartsWith("Stopped", toggle.Text);

            toggle.PerformClick();
            Assert.True(TestEnv.Pump(() => toggle.Text.StartsWith("Running"), 3000));
            XmlDocument kml = Kml(live);
            // The first name belongs to the document itself. The user is named by title and the
            // traffic by ATC ID; the traffic sits at 0 because its world sets no altitude.
            Assert.Equal(new[] { "Cessna", "HB-JDA" }, All(kml, "name").Skip(1));
            Assert.Equal(new[] { "8,46,1000", "8.1,46.1,0" }, All(kml, "coordinates"));
            // liveview.kml only links to live.kml, the file the loop rewrites.
            Assert.Equal(live, All(Kml(Path.Combine(p.configPath, "liveview.kml")), "href").Single());

            toggle.PerformClick();
            Assert.True(TestEnv.Pump(() => toggle.Text.StartsWith("Stopped"), 1000));
            File.Delete(live);
            // Pumping 500 ms after the delete shows that the stopped loop does not write live.kml
            // again.
            TestEnv.Pump(() => false, 500);
            Assert.False(File.Exists(live));
            p.GeLiveInterval = 7;
            starter.Close();
            Definitions reread = new Definitions();
            // A new Definitions reads the profile again, so 7 shows the interval was stored and
            // not just held in memory.
            Assert.Equal(7, reread.GeLiveInterval);
            reread.CloseDatabase();
        }

        [Fact]
        public void LiveLoopCountsSecondsFollowsTheUserAndDropsSilentTraffic()
        {
            TestEnv.NewProfile();
            Definitions p = Definitions.Instance;
            p.GeLiveInterval = 3;
            p.GeAutoStart = false;
            MainDialog d = MainDialog.Instance;
            string live = Path.Combine(p.configPath, "live.kml"), loop = Path.Combine(p.configPath, "liveview.kml");
            d.userPosition = new GeoLocation("Cessna", 46, 8, 0, 0, 0, 0, 0, 0, 0, false, 0, 0, 0);
            SIMCONNECT_RECV_SIMOBJECT_DATA data = new SIMCONNECT_RECV_SIMOBJECT_DATA { dwRequestID = (uint)MainDialog.DATA_REQUESTS.GE_ONE_SECOND_LOOP };
            // Calls the data handler by reflection with a null sender; each call stands for one
            // second of the loop.
            Action second = () => TestEnv.Call(d, "simconnect_OnRecvSimobjectData", null, data);

            // the live file every GeLiveInterval seconds
            second();
            second();
            Assert.False(File.Exists(live));
            second();
            // With GeLiveInterval 3 the live file appears on every third call: the 3rd, then,
            // after being deleted, the 6th.
            Assert.True(File.Exists(live) && File.Exists(loop) && d.geLiveActive);
            File.Delete(live);
            second();
            second();
            Assert.False(File.Exists(live));
            second();
            Assert.True(File.Exists(live));

            // follow me: the view moves once the user is GeFollowAltitude/5 nm away, looking that far ahead
            p.GeFollowMe = true;
            p.GeFollowAltitude = 10;
            second();
            File.Delete(loop);
            // One minute of latitude is 1 nm, so 1.5' north is under the 10 / 5 = 2 nm threshold
            // and the view file is not rewritten.
            d.userPosition.Latitude = 46 + 1.5 / 60;
            second();
            Assert.False(File.Exists(loop));
            d.userPosition.Latitude = 46 + 2.5 / 60;
            d.userPosition.Speed = 100;
            second();
            // At 2.5 nm away and moving, the view jumps 2 nm ahead of the user, 2.5 + 2 = 4.5
            // minutes north; standing still at 5', it centres on the user exactly.
            Assert.Equal(46 + 4.5 / 60, double.Parse(All(Kml(loop), "latitude").Single(), System.Globalization.CultureInfo.InvariantCulture), 3);
            d.userPosition.Latitude = 46 + 5 / 60.0;
            d.userPosition.Speed = 0;
            second();
            Assert.Equal((46 + 5 / 60.0).ToString("0.######", System.Globalization.CultureInfo.InvariantCulture), All(Kml(loop), "latitude").Single());

            // traffic silent for over 10 seconds leaves, one a second
            p.GeFollowMe = false;
            GeoLocation at = new GeoLocation(46, 8, 0);
            // Both old entries last reported 11 s ago, just over the 10 s limit, and each call
            // removes only the first silent one.
            d.realAi.Add(new AiAircraft(2, "A", "OLD1", "", "", "", "", 1, 0, 0, at) { lastUpdate = DateTime.Now.AddSeconds(-11) });
            d.realAi.Add(new AiAircraft(3, "B", "OLD2", "", "", "", "", 1, 0, 0, at) { lastUpdate = DateTime.Now.AddSeconds(-11) });
            d.realAi.Add(new AiAircraft(4, "C", "NEW", "", "", "", "", 1, 0, 0, at));
            second();
            Assert.Equal(new[] { "OLD2", "NEW" }, d.realAi.Select(a => a.atcId));
            second();
            Assert.Equal("NEW", d.realAi.Single().atcId);
        }
    }
}

/*
 * Drives the main dialog through whole flights against scripted simulator state and checks what
 * the logbook records. Each test builds a fresh profile, writes the World script, connects, then
 * changes simulation variables with StandIn commands. It pumps messages until the dialog's private
 * fields, read by reflection, show the expected state. Stored flights are checked by opening a
 * second Definitions, which reads the logbook from disk and is closed again after reading. The
 * last test calls LogEntry's route and landing arithmetic directly, without any connection.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.FlightSimulator.SimConnect;
using WhereAreMyAircraft.Database;
using WhereAreMyAircraft.Logbook;
using Xunit;

namespace WhereAreMyAircraft.Tests
{
    public class LogbookTests
    {
        // LSZH is where the user stands, LSGG where the flights land.
        private const string World = "sim Test\ncapture captures\nuser\nTITLE = Cessna 172 Skyhawk\nPLANE LATITUDE = 47.4582\nPLANE LONGITUDE = 8.5481\n" +
            "PLANE ALTITUDE = 1417\nSIM ON GROUND = 1\nSIMULATION RATE = 1\nFUEL TOTAL QUANTITY WEIGHT = 318\nTOTAL WEIGHT = 2190\nEMPTY WEIGHT = 1680\nZULU TIME = 36000\n";
        /// <summary>
        /// Brings the aircraft down at LSGG ten simulated minutes later with less fuel: 36600 -
        /// 36000 = 600 s flown and 318 - 290 = 28 burnt, the values the first test expects.
        /// </summary>
        private const string Land = "set PLANE LATITUDE = 46.2381;set PLANE LONGITUDE = 6.1089;set PLANE ALTITUDE = 1410;set FUEL TOTAL QUANTITY WEIGHT = 290;set ZULU TIME = 36600;set SIM ON GROUND = 1";

        /// <summary>
        /// Profile directory of the current test; the screenshots folder and the converted JPEGs
        /// are placed under it.
        /// </summary>
        private string dir;
        private MainDialog d;

        /// <summary>
        /// A fresh profile with a short minimum duration and route interval, both airports in the
        /// gate database, connected to the stand-in until the first USER_DATA_LOOP tick.
        /// </summary>
        private void Connect(double minDuration = 0.01)
        {
            dir = TestEnv.NewProfile();
            StandIn.Reset();
            TestEnv.World(dir, World);
            d = MainDialog.Instance;
            d.WindowState = FormWindowState.Minimized;
            Definitions p = Definitions.Instance;
            p.MinDuration = minDuration;
            // Zero seconds between route samples, so each altitude change can be sampled on the
            // next tick; the last dialog test sets 60 to show the opposite.
            p.WaypointSeconds = 0;
            p.ScreenshotsFolder = Path.Combine(dir, "captures");
            p.screenshotsDocumentsPath = dir;
            // Both airports sit exactly on the World and Land coordinates, so departure and
            // arrival resolve to these two codes.
            p.gateinfo.AddAirport(new AirportInformation { icao = "LSZH", latitude = 47.4582, longitude = 8.5481 });
            p.gateinfo.AddAirport(new AirportInformation { icao = "LSGG", latitude = 46.2381, longitude = 6.1089 });
            TestEnv.Click(d, "buttonLoad_Click");
            // A non-null userPosition shows the dialog has received the user aircraft's data, so
            // later commands act on a connected session.
            Assert.True(TestEnv.Pump(() => TestEnv.Get(d, "userPosition") != null));
        }

        private void Run(string commands)
        {
            // Semicolons separate commands so Land can be passed whole; a single command therefore
            // cannot contain one.
            foreach (string c in commands.Split(';')) StandIn.Run(c);
        }

        /// <summary>
        /// The flight being recorded, null before take-off and again after a landing that drops the
        /// flight.
        /// </summary>
        private LogEntry Current => (LogEntry)TestEnv.Get(d, "currentLogEntry");
        /// <summary>
        /// Reads a static property of the generated Resources class by name through reflection.
        /// </summary>
        private static Image Res(string name) => (Image)TestEnv.Get(typeof(MainDialog).Assembly.GetType("WhereAreMyAircraft.Properties.Resources"), name);
        /// <summary>
        /// The image currently shown by the recording LED.
        /// </summary>
        private Image Led => ((PictureBox)TestEnv.Get(d, "pbRec")).Image;

        /// <summary>
        /// Leaving the ground starts a flight with a departure; the climb to 3000 must then appear
        /// as a route point before the caller goes on.
        /// </summary>
        private void TakeOff()
        {
            Run("set SIM ON GROUND = 0");
            Assert.True(TestEnv.Pump(() => Current?.departure != null));
            Run("set PLANE ALTITUDE = 3000");
            Assert.True(TestEnv.Pump(() => Current.route.Any(r => r.altitude == 3000)));
        }

        [Fact]
        public void FlightFromTakeOffToLandingIsLoggedAndKeptOnExit()
        {
            Connect();
            Run("set SIM ON GROUND = 0");
            Assert.True(TestEnv.Pump(() => Current?.departure != null));
            // Bright yellow right after take-off; with a minimum duration of 1 the hop test shows
            // it stays yellow, while here it turns bright green.
            Assert.Same(Res("led_circle_yellow_bright"), Led);
            // The World Y velocity of -5 per second becomes the landing rate per minute: -5 × 60 =
            // -300.
            Run("set PLANE ALTITUDE = 3000;set VELOCITY WORLD Y = -5");
            Assert.True(TestEnv.Pump(() => Led == Res("led_circle_green_bright")));
            Assert.True(TestEnv.Pump(() => Current.route.Any(r => r.altitude == 3000)));
            Run(Land);
            Assert.True(TestEnv.Pump(() => Current.arrival != null));
            // Dark green after the landing, when no flight is being recorded.
            Assert.Same(Res("led_circle_green_dark"), Led);
            // Exit after the landing leaves the stored flight as it is.
            d.ShutDown();

            // A second Definitions reads the logbook back from the profile, so the entry must have
            // been written, not just held in memory.
            Definitions reread = new Definitions();
            LogEntry e = Assert.Single(reread.logBook.GetEntries());
            reread.CloseDatabase();
            Assert.Equal("Cessna 172 Skyhawk", e.aircraft);
            Assert.Equal("LSZH", e.departure.location);
            Assert.Equal("LSGG", e.arrival.location);
            // Worked values: 36600 - 36000 = 600 s; fuel 318 - 290 = 28; payload is total minus
            // empty minus fuel, 2190 - 1680 - 318 = 192; the highest point 3000 lies 1583 above
            // the 1417 departure.
            Assert.Equal(600, e.durationsim);
            Assert.Equal(28, e.fuelburn, 3);
            Assert.Equal(192, e.payload, 3);
            Assert.Equal(3000 - 1417, e.maxAltDiff, 3);
            Assert.Equal(-300, e.landingRate, 3);
            Assert.Contains(e.route, r => r.altitude == 3000);
        }

        [Fact]
        public void HopShorterThanTheMinimumDurationIsDropped()
        {
            // With a minimum of 1 the same 600-second hop is too short, while the 0.01 of the
            // first test keeps it.
            Connect(1);
            TakeOff();
            Assert.Same(Res("led_circle_yellow_bright"), Led);
            Run(Land);
            // A dropped flight clears currentLogEntry just as a stored one does, but nothing
            // reaches the logbook.
            Assert.True(TestEnv.Pump(() => Current == null));
            Assert.Same(Res("led_circle_green_dark"), Led);
            Assert.Empty(Definitions.Instance.logBook.GetEntries());
        }

        [Fact]
        public void ScreenshotIsSavedAsJpegAndAttachedToTheFlight()
        {
            Connect();
            // Captures written in the next minute or hour than queued are found too, one a tick;
            // those taken before the take-off belong to the flight as well.
            string captures = Directory.CreateDirectory(Path.Combine(dir, "captures")).FullName;
            // Each name is its queued pattern moved on: minute 7 to minute 8 of the same hour, and
            // minute 59 of hour 10 to minute 0 of hour 11.
            string[] late = { "2024-6-20-10-8-30", "2024-6-20-11-0-5" };
            foreach (string name in late)
                using (Bitmap b = new Bitmap(64, 48)) b.Save(Path.Combine(captures, name + ".bmp"), System.Drawing.Imaging.ImageFormat.Bmp);
            // Pending capture patterns go straight into the dialog's list, as if they had been
            // queued earlier.
            System.Collections.Generic.List<string> queue = (System.Collections.Generic.List<string>)TestEnv.Get(d, "screenShotTimestamps");
            queue.Add("2024-6-20-10-7-*.*");
            queue.Add("2024-6-20-10-59-*.*");
            // The screenshot command adds a third capture named after the current clock; the
            // take-off in the same run starts the flight all three attach to.
            Run("set SIM ON GROUND = 0;screenshot");
            Assert.True(TestEnv.Pump(() => Current?.departure != null && Definitions.Instance.logBook.GetScreenShots(Current.guid).Count == 3));
            string[] jpgs = Definitions.Instance.logBook.GetScreenShots(Current.guid).Select(x => x.jpgPath).ToArray();
            // The two late captures become JPEGs of the same name in the profile directory, not in
            // the captures folder.
            Assert.Equal(late.Select(x => Path.Combine(dir, x + ".jpg")), jpgs.Where(x => x.Contains("2024-6-20")).OrderBy(x => x));
            // The fresh capture's name starts with today's year, month and day without leading
            // zeros.
            Assert.StartsWith(Path.Combine(dir, DateTime.Now.ToString("yyyy-M-d-")), jpgs.Single(x => !x.Contains("2024-6-20")));
            // Every stored file starts with the JPEG start-of-image marker, whatever format the
            // capture had.
            Assert.All(jpgs, x => Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(x).Take(2)));
            // The captures themselves are deleted on a later tick.
            Assert.True(TestEnv.Pump(() => Directory.GetFiles(captures).Length == 0));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CrashOrExitInFlightStoresTheUnfinishedFlight(bool crash)
        {
            Connect();
            TakeOff();
            // The Crashed event and a shut-down both end the session while the aircraft is
            // airborne.
            if (crash) Run("event Crashed");
            else d.ShutDown();
            // simconnect becomes null once the connection is closed, after which the unfinished
            // flight is expected on disk.
            Assert.True(TestEnv.Pump(() => TestEnv.Get(d, "simconnect") == null));
            Definitions reread = new Definitions();
            LogEntry e = Assert.Single(reread.logBook.GetEntries());
            reread.CloseDatabase();
            Assert.Equal("LSZH", e.departure.location);
            // No landing happened, so the arrival location is empty and durationsim still holds
            // the departure zulu time 36000 rather than a duration.
            Assert.Equal("", e.arrival.location);
            Assert.Equal(36000, e.durationsim);
        }

        [Fact]
        public void LogbookWindowListsFlightsAndResumeAnswersOtherAircraft()
        {
            Connect();
            LogEntry flown = new LogEntry { guid = "G1", aircraft = "Piper Cub", durationsim = 3725 };
            flown.departure = new LogSet(0, 47.4582, 8.5481, 1417, new DateTime(2024, 6, 20, 10, 0, 0)) { location = "LSZH" };
            flown.arrival = new LogSet(1, 46.2381, 6.1089, 1410, new DateTime(2024, 6, 20, 11, 2, 5)) { location = "LSGG" };
            Definitions.Instance.AddEntryToLogbook(flown);
            // The screenshot is attached to this flight so that selecting its row lists it.
            Definitions.Instance.AddScreenshotToLogbook(flown, new ScreenShot(47, 8, 2000, DateTime.Now, "/x/shot.jpg"));
            TestEnv.Click(d, "ibLogBook_Click");
            // Opening the logbook from the main dialog keeps the window in myLogBookWindow.
            EditLogBook w = (EditLogBook)TestEnv.Get(d, "myLogBookWindow");

            ListViewItem row = Assert.Single(((ListView)TestEnv.Get(w, "flights")).Items.Cast<ListViewItem>());
            // The duration 3725 s shows as 1:02:05, that is 3600 + 2 × 60 + 5, and times are shown
            // to the minute.
            Assert.Equal(new[] { "Piper Cub", "LSZH", "2024-06-20 10:00", "LSGG", "2024-06-20 11:02", "1:02:05" }, row.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(x => x.Text));
            // Selecting the row fills the shots list with that flight's screenshots.
            row.Selected = true;
            Assert.Contains("/x/shot.jpg", (string)Assert.Single(((ListBox)TestEnv.Get(w, "shots")).Items));
            // Resuming a Piper Cub flight while a Cessna is loaded is refused with this message
            // and leaves no current flight.
            TestEnv.Call(w, "resume_Click", null, EventArgs.Empty);
            Assert.Equal("Flown by another aircraft.", ((Label)TestEnv.Get(w, "answer")).Text);
            Assert.Null(Current);
            w.Close();
        }

        [Fact]
        public void ResumeAnswersAndContinuesTheFlight()
        {
            TestEnv.NewProfile();
            // While a flight is open, durationsim holds the departure zulu time (35000) and
            // fuelburn the departure fuel (340); Land turns them into 36600 - 35000 = 1600 and 340
            // - 290 = 50.
            LogEntry e = new LogEntry { guid = "G2", aircraft = "Cessna 172 Skyhawk", durationsim = 35000, fuelburn = 340 };
            e.departure = new LogSet(0, 47.4582, 8.5481, 1417, DateTime.Now.AddHours(-1));
            e.arrival = new LogSet(1, 47, 8, 3000, DateTime.Now) { location = "" };
            for (int i = 0; i < 3; i++) e.route.Add(new LogSet(i, 47, 8, 3000, DateTime.Now));
            // Without a connection ResumeLog answers 1 instead of resuming.
            Assert.Equal(1, MainDialog.Instance.ResumeLog(e));

            Connect();
            // With the entry already stored, the landing updates it, and afterwards exactly one
            // stored entry holds the result.
            Definitions.Instance.AddEntryToLogbook(e);
            Run("set SIM ON GROUND = 0;set PLANE ALTITUDE = 3000");
            // Wait until the dialog sees the aircraft airborne before resuming it.
            Assert.True(TestEnv.Pump(() => ((GeoLocation)TestEnv.Get(d, "userPosition")).OnGround == 0));
            Assert.Equal(0, d.ResumeLog(e));
            Assert.Same(e, Current);
            // Resuming reopens the flight by clearing its arrival.
            Assert.Null(e.arrival);
            // ids 0, 1, 2: the last point goes, new points go on after the highest id
            Assert.Equal(2, e.route.Count);
            Assert.Equal(3, e.setIDs);
            Assert.Same(Res("led_circle_green_bright"), Led);
            Assert.True(TestEnv.Pump(() => e.route.Count == 3));
            // The next sample takes id 3, after the highest id kept.
            Assert.Equal(3, e.route[2].id);
            Run(Land);
            Assert.True(TestEnv.Pump(() => e.arrival != null));
            LogEntry stored = Assert.Single(Definitions.Instance.logBook.GetEntries());
            Assert.Equal("LSGG", stored.arrival.location);
            Assert.Equal(1600, stored.durationsim);
            Assert.Equal(50, stored.fuelburn, 3);
        }

        [Fact]
        public void AltitudeIsOnlySampledEveryWaypointSecondsSoAFlightWithoutSamplesIsDropped()
        {
            Connect();
            // Sixty seconds between route samples, so the climb right after take-off comes too
            // soon to be sampled.
            Definitions.Instance.WaypointSeconds = 60;
            Run("set SIM ON GROUND = 0");
            Assert.True(TestEnv.Pump(() => Current?.departure != null));
            Run("set PLANE ALTITUDE = 3000");
            // The LED turns bright green even though the route is still empty.
            Assert.True(TestEnv.Pump(() => Led == Res("led_circle_green_bright")));
            Assert.Empty(Current.route);
            Run(Land);
            // Landing with no route points drops the flight, although the minimum duration was
            // passed.
            Assert.True(TestEnv.Pump(() => Current == null));
            Assert.Empty(Definitions.Instance.logBook.GetEntries());
        }

        [Fact]
        public void RouteAndLandingArithmetic()
        {
            // durationsim starts as the departure zulu time 23:50 = 85800 s, fuelburn as the
            // departure fuel 300.
            LogEntry e = new LogEntry { durationsim = 23 * 3600 + 50 * 60, fuelburn = 300 };
            e.departure = new LogSet(0, 47, 8, 1000, DateTime.Now);
            // Two updates leave a single route point with id 0; maxAltDiff is the climb above
            // departure, 4000 - 1000 = 3000.
            e.UpdateRoute(false, 47, 8, 4000, 90);
            e.UpdateRoute(true, 47.1, 8, 2000, 90);
            Assert.Equal(3000, e.maxAltDiff);
            Assert.Equal(0, Assert.Single(e.route).id);
            // Past midnight zulu: 23:50 to 00:10.
            e.AddLanding(600, 250, new LastState { verticalSpeed = -2 });
            // The landing at zulu 600 wraps midnight: 600 + 86400 - 85800 = 1200 s; fuel 300 - 250
            // = 50; a vertical speed of -2 per second gives -2 × 60 = -120.
            Assert.Equal(1200, e.durationsim);
            Assert.Equal(50, e.fuelburn);
            Assert.Equal(-120, e.landingRate);
        }
    }
}

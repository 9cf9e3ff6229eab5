using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.FlightSimulator.SimConnect;
using WhereAreMyAircraft.Database;
using Xunit;
using static WhereAreMyAircraft.Tests.TestEnv;

namespace WhereAreMyAircraft.Tests
{
    public class WarpAndFlightTests
    {
        const string WorldText = "sim Test Sim\nbuild 11\nmodel Piper Cub\nuser\nTITLE = Cessna 172 Skyhawk\n" +
            "PLANE LATITUDE = 47.4564\nPLANE LONGITUDE = 8.55009\nPLANE ALTITUDE = 1417\nPLANE HEADING DEGREES TRUE = 270\n" +
            "SIM ON GROUND = 1\nSIMULATION RATE = 1\nWING SPAN = 36\nZULU YEAR = 2024\nZULU DAY OF YEAR = 172\nZULU TIME = 36000\n" +
            "LOCAL YEAR = 2024\nLOCAL DAY OF YEAR = 172\nLOCAL TIME = 43200\n";

        static Definitions Profile => Definitions.Instance;
        static T C<T>(MainDialog d, string name) => (T)Get(d, name);
        static SimObject User => StandIn.Object(1);
        static string DefaultFile => Profile.database.defaultVehicle.flightFile;

        // connected to the stand-in, documents in a fresh folder
        static MainDialog Start(out string dir)
        {
            dir = NewProfile();
            StandIn.Reset();
            World(dir, WorldText);
            Profile.documentsPath = Profile.wamaDocumentsPath = dir;
            MainDialog d = MainDialog.Instance;
            d.WindowState = FormWindowState.Minimized;
            Click(d, "buttonLoad_Click");
            Assert.True(Pump(() => Get(d, "userPosition") != null));
            Directory.CreateDirectory(Profile.simDocumentsPath);
            return d;
        }

        // sets user variables and waits until the dialog has read them
        static void Sim(MainDialog d, params string[] sets)
        {
            foreach (string s in sets) StandIn.Run("set " + s);
            SimObject u = User;
            Assert.True(Pump(() =>
            {
                GeoLocation p = (GeoLocation)Get(d, "userPosition");
                // The dialog keeps half the wing span and the heading in radians, so a WING SPAN
                // of 36 must show as 18, and the heading must match in degrees to within 1e-6.
                return p.Title == u.Title && p.Latitude == u.Latitude && p.Wingspan == u.Num("WING SPAN") / 2
                    && Math.Abs(GeoCalc.RadiansToDegrees(p.Heading) - u.Num("PLANE HEADING DEGREES TRUE")) < 1e-6;
            }));
        }

        static AircraftPosition Save(MainDialog d)
        {
            int n = Profile.database.positions.Count;
            Click(d, "buttonSave_Click");
            // The test waits for both the new entry and its file on disk, since saving completes
            // after the click returns.
            Assert.True(Pump(() => Profile.database.positions.Count > n && File.Exists(Profile.database.positions.Last().flightFile)));
            return Profile.database.positions.Last();
        }

        static void SetDefault(MainDialog d)
        {
            d.SetDefault();
            Assert.True(Pump(() => File.Exists(DefaultFile)));
        }

        /// <summary>
        /// count lets a test wait for a second load of the same file; only the file name is
        /// matched, not its folder.
        /// </summary>
        static void Loaded(string file, int count = 1) =>
            Assert.True(Pump(() => StandIn.Log.Count(l => l.Contains("FLIGHT_LOADED") && l.Contains(Path.GetFileName(file))) == count));

        // waits until the time picker follows the simulator
        static void Picker(MainDialog d, int h, int m) =>
            Assert.True(Pump(() => C<DateTimePicker>(d, "dtpTime").Value.TimeOfDay == new TimeSpan(h, m, 0)));

        static void Near(double lat, double lon)
        {
            Assert.Equal(lat, User.Latitude, 5);
            Assert.Equal(lon, User.Longitude, 5);
        }

        [Fact]
        public void WarpBesideOntoOrFarWithTheDefaultVehicle()
        {
            MainDialog d = Start(out string dir);
            Click(d, "buttonWarp_Click");   // nothing in the combo box: nothing happens
            Assert.DoesNotContain(StandIn.Log, l => l.Contains("SLEW_ON 1"));

            AircraftPosition pos = Save(d);
            Sim(d, "TITLE = Piper Cub", "PLANE LATITUDE = 47.46", "WING SPAN = 30");
            Click(d, "buttonWarp_Click");
            // Beside is at a bearing of 270 + 235 = 505 degrees from the saved Cessna, at a
            // distance of 18 + 15 - 5 = 28: the Cessna's half span of 36, the Piper's half span of
            // 30, less 5.
            GeoLocation beside = GeoCalc.FindPointAtDistanceFrom(pos.GetLoc(), 270 + 235, 18 + 15 - 5, 0);
            Near(beside.Latitude, beside.Longitude);
            // 325 is the saved heading of 270 plus 55, the same offset that turns 350 into 45 in
            // WarpRulesAndTimeSplit.
            Assert.Equal(325, User.Num("PLANE HEADING DEGREES TRUE"), 6);
            Assert.Equal(1, User.Num("IS SLEW ACTIVE"));

            Sim(d, "TITLE = Cessna 172 Skyhawk", "PLANE LATITUDE = 47.46", "WING SPAN = 36", "PLANE HEADING DEGREES TRUE = 90");
            // With the same title as the saved aircraft, the user is put onto the saved place and
            // heading rather than beside it.
            Click(d, "buttonWarp_Click");
            Near(47.4564, 8.55009);
            Assert.Equal(270, User.Num("PLANE HEADING DEGREES TRUE"), 6);

            Sim(d, "TITLE = Piper Cub", "WING SPAN = 30");
            SetDefault(d);
            Sim(d, "PLANE LATITUDE = 47.7");   // about 14.6 nm north
            // This far away, the warp loads the default vehicle's flight file, and the heading
            // stored in that file is the beside heading.
            Click(d, "buttonWarp_Click");
            Loaded(DefaultFile);
            Assert.Equal(325, GeoCalc.RadiansToDegrees(new SavedSimText(DefaultFile).heading), 6);
            Near(beside.Latitude, beside.Longitude);
        }

        [Fact]
        public void FlyThisSavesTheCurrentFlightAndLoadsTheSavedOne()
        {
            MainDialog d = Start(out string dir);
            AircraftPosition pos = Save(d);
            Sim(d, "TITLE = Piper Cub", "PLANE LATITUDE = 47.5", "LOCAL TIME = 50000");
            // A LOCAL TIME of 50000 s is 13:53:20, so the picker shows 13:53 once it follows the
            // simulator.
            Picker(d, 13, 53);
            Click(d, "buttonFlyThis_Click");
            Loaded(pos.flightFile);
            // Before the saved flight loads, the current Piper flight is written as
            // POSFLIGHT_CURRENT.FLT.
            Assert.Contains("Sim=Piper Cub", File.ReadAllText(Path.Combine(dir, "POSFLIGHT_CURRENT.FLT")));
            Assert.Contains("Minutes=53", File.ReadAllLines(pos.flightFile));   // the sim's local time kept
            Assert.Equal("Cessna 172 Skyhawk", User.Title);
            Near(47.4564, 8.55009);

            // zulu: the time goes to the simulator after the load
            C<RadioButton>(d, "rbZulu").Checked = true;
            Sim(d, "TITLE = Piper Cub", "ZULU TIME = 7260", "LOCAL TIME = 30000");
            // A ZULU TIME of 7260 s is 2:01, which the picker follows now that Zulu is chosen.
            Picker(d, 2, 1);
            Click(d, "buttonFlyThis_Click");
            Loaded(pos.flightFile, 2);
            Assert.Equal(7260, User.Num("ZULU TIME"));   // the load alone: 13:53 - 6:19

            // current position: a temporary copy moved to the user's place
            Sim(d, "TITLE = Piper Cub", "PLANE LATITUDE = 47.6");
            C<CheckBox>(d, "cbCurrentPos").Checked = true;
            Click(d, "buttonFlyThis_Click");
            Loaded("TemporaryFlight.flt");
            Near(47.6, 8.55009);
            Assert.Equal("Cessna 172 Skyhawk", User.Title);
            // The stored file still holds 47.4564, so only the copy was moved.
            Assert.Equal(47.4564, new SavedSimText(pos.flightFile).latitude, 5);

            // not connected, the simulator running: the flight is prepared as WamaFlight
            string state = Path.Combine(dir, "local", "Packages", "Microsoft.FlightSimulator_x", "LocalState");
            // The LocalState folder under XDG_DATA_HOME and a copy of sleep named like the
            // simulator process, running for 20 s, make the simulator look as if it is running
            // while the dialog is disconnected.
            Directory.CreateDirectory(Path.Combine(state, "..", "LocalCache"));
            Directory.CreateDirectory(state);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(dir, "local"));
            string sim = Path.Combine(dir, Definitions.PROCNAME);
            File.Copy("/bin/sleep", sim);
            Process p = Process.Start(sim, "20");
            Timer close = new Timer { Interval = 100, Enabled = true };
            string told = null;
            // The timer closes each TimedMessage and keeps the text of its first control for the
            // assertion.
            close.Tick += (s, e) => { foreach (Form f in Application.OpenForms.OfType<Helpers.TimedMessage>().ToList()) { told = f.Controls[0].Text; f.Close(); } };
            Call(d, "closeConnection");
            Click(d, "buttonFlyThis_Click");
            close.Dispose();
            p.Kill();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Assert.Contains("WamaFlight", told);
            // WamaFlight.FLT in the sim documents has the same text as the saved flight, and a
            // second copy lands in LocalState.
            Assert.Equal(File.ReadAllText(pos.flightFile), File.ReadAllText(Path.Combine(Profile.simDocumentsPath, "WamaFlight.FLT")));
            Assert.True(File.Exists(Path.Combine(state, "WamaFlight.FLT")));
        }

        [Fact]
        public void ChangeTimeWritesThePickersIntoTheFlight()
        {
            MainDialog d = Start(out string dir);
            AircraftPosition pos = Save(d);
            C<CheckBox>(d, "cbChangeTime").Checked = true;
            C<DateTimePicker>(d, "dtpDate").Value = new DateTime(2024, 12, 24);
            C<DateTimePicker>(d, "dtpTime").Value = new DateTime(2024, 12, 24, 8, 30, 0);
            Click(d, "buttonFlyThis_Click");
            Loaded(pos.flightFile);
            // 24 December 2024 is day 359 of that leap year, and 8:30 is 30600 s of local time.
            Assert.Equal("Year=2024 Day=359 Hours=8 Minutes=30 Seconds=0",
                string.Join(" ", File.ReadAllLines(pos.flightFile).SkipWhile(l => l != "[DateTimeSeason]").Skip(1)));
            Assert.Equal(8.5 * 3600, User.Num("LOCAL TIME"));
            Assert.Equal(359, User.Num("LOCAL DAY OF YEAR"));

            // an XML flight takes the time; one that can't be read is left as it is
            string xml = Path.Combine(dir, "flight.fxml"), half = "<SimBase.Document><Flight.Sections><Section Name=\"DateTimeSeason\">";
            File.WriteAllText(xml, half + "<Property Name=\"Hours\" Value=\"1\"/></Section></Flight.Sections></SimBase.Document>");
            new SavedSimXml(xml).SetNewTime(2024, 359, 8 * 3600);
            Assert.Contains("Name=\"Hours\" Value=\"8\"", File.ReadAllText(xml));
            // Cut off after its opening tags, the XML can't be parsed, so SetNewTime throws and
            // the file stays exactly as it was written.
            File.WriteAllText(xml, half);
            Assert.ThrowsAny<Exception>(() => new SavedSimXml(xml).SetNewTime(2024, 359, 8 * 3600));
            Assert.Equal(half, File.ReadAllText(xml));
        }

        [Fact]
        public void EnterByTheSimTriggerLoadsTheParkedAircraft()
        {
            MainDialog d = Start(out string dir);
            AircraftPosition pos = Save(d);
            // 20 ft east of the saved aircraft, facing it
            Sim(d, "TITLE = Piper Cub", "WING SPAN = 30", "PLANE LONGITUDE = 8.55017");
            Assert.True(Pump(() => Get(d, "posToLoad") != null));
            uint copy = StandIn.Objects().Single(o => o.Kind == "aircraft").Id;
            StandIn.Run("simevent TOGGLE_LAUNCH_BAR_SWITCH");
            Loaded(pos.flightFile);
            // The trigger removes the parked copy before the user takes its place.
            Assert.Null(StandIn.Object(copy));
            Assert.Equal("Cessna 172 Skyhawk", User.Title);
            Near(47.4564, 8.55009);
        }

        [Fact]
        public void LeaveSavesAndLoadsTheDefaultVehicleBeside()
        {
            MainDialog d = Start(out string dir);
            Sim(d, "TITLE = Piper Cub", "WING SPAN = 30");
            SetDefault(d);
            Sim(d, "TITLE = Cessna 172 Skyhawk", "WING SPAN = 36", "PLANE LATITUDE = 47.47", "PLANE HEADING DEGREES TRUE = 90");
            Click(d, "bLeave_Click");
            Loaded(DefaultFile);
            AircraftPosition saved = Profile.database.positions.Single();
            Assert.True(File.Exists(saved.flightFile));
            // The Piper goes beside the saved Cessna at a bearing of 90 degrees less 0.75 rad, and
            // the same 28 half-span distance is converted with NmInFeet.
            GeoLocation beside = GeoCalc.FindPointAtDistanceFrom(saved.GetLoc(), 90 - GeoCalc.RadiansToDegrees(0.75), (15 + 18 - 5) / Definitions.NmInFeet);
            Near(beside.Latitude, beside.Longitude);
            // The Piper faces back the other way: 90 + 180 less the same angle.
            Assert.Equal(90 + 180 - GeoCalc.RadiansToDegrees(0.75), User.Num("PLANE HEADING DEGREES TRUE"), 6);
            Assert.Equal("Piper Cub", User.Title);
        }

        [Fact]
        public void SendFlightNumberAndPlan()
        {
            MainDialog d = Start(out string dir);
            string plan = Path.Combine(dir, "route.pln");
            File.WriteAllText(plan, "<SimBase.Document><FlightPlan.FlightPlan/></SimBase.Document>");
            C<CheckBox>(d, "cbFlightNumber").Checked = true;
            C<TextBox>(d, "tbFlightNumber").Text = "LX 1234";
            C<CheckBox>(d, "cbFlightPlan").Checked = true;
            Set(d, "flightPlanPath", plan);
            // One click sends both: the flight number, read back with trailing NULs trimmed, and
            // the plan path.
            Click(d, "buttonSendFltNum_Click");
            Assert.Equal("LX 1234", User.Str("ATC FLIGHT NUMBER").TrimEnd('\0'));
            Assert.Equal(plan, StandIn.FlightPlan);
        }

        [Fact]
        public void AutosaveKeepsTwoAndExitDeletesOlderOnes()
        {
            MainDialog d = Start(out string dir);
            string docs = Profile.simDocumentsPath;
            string[] old = { "WAMA_Autosave_202401010100", "WAMA_Autosave_202401010200", "WAMA_Autosave_202401010300" };
            foreach (string n in old)
                foreach (string ext in new[] { ".flt", ".wx", ".fssave" }) File.WriteAllText(Path.Combine(docs, n + ext), "");
            // The dialog's list holds the two newer old autosaves; old[0] is outside it.
            Set(d, "autosavedFlights", old.Skip(1).Select(n => Path.Combine(docs, n)).ToList());
            Profile.AutoSaveFlight = true;
            Profile.AutoSaveFlightInterval = 10;
            // A last autosave 11 minutes ago, with a 10 minute interval, makes the next one due at
            // once.
            Set(d, "lastFlightAutosave", DateTime.Now.AddMinutes(-11));
            string now = null;
            // The timestamped names sort by time, so the largest name that differs from old[2] is
            // the new autosave.
            Assert.True(Pump(() => (now = Directory.GetFiles(docs, "*.flt").Select(Path.GetFileNameWithoutExtension).Max()) != old[2]));
            Assert.Contains("Sim=Cessna 172 Skyhawk", File.ReadAllText(Path.Combine(docs, now + ".flt")));
            // the list keeps two: its oldest goes with its companions
            Assert.Empty(Directory.GetFiles(docs, old[1] + ".*"));
            Pump(() => false, 1200);   // not again before the interval
            Assert.Single(StandIn.Log, l => l.Contains("<- FlightSave") && l.Contains("WAMA_Autosave_"));

            d.ShutDown();
            Assert.Equal(new[] { old[2] + ".flt", old[2] + ".fssave", old[2] + ".wx", now + ".flt", now + ".wx" },
                Directory.GetFiles(docs, "WAMA_Autosave_*").Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void WarpRulesAndTimeSplit()
        {
            MainDialog d = Start(out string dir);
            Sim(d, "PLANE HEADING DEGREES TRUE = 350");
            AircraftPosition pos = Save(d);
            Sim(d, "TITLE = Piper Cub", "WING SPAN = 30");
            SetDefault(d);
            // beside: 350 + 235 = 585 degrees away, heading wrapped to 45; 8.4 nm off: slewed, not loaded
            Sim(d, "PLANE LATITUDE = 47.5964");
            Click(d, "buttonWarp_Click");
            // The bearing of 585 degrees wraps to 225, and the distance is again the 28 from the
            // half spans.
            GeoLocation beside = GeoCalc.FindPointAtDistanceFrom(pos.GetLoc(), 225, 18 + 15 - 5, 0);
            Near(beside.Latitude, beside.Longitude);
            Assert.Equal(45, User.Num("PLANE HEADING DEGREES TRUE"), 6);
            Assert.DoesNotContain(StandIn.Log, l => l.Contains("<- FlightLoad"));

            // the zulu time goes to the simulator as hours and minutes; seconds are dropped
            object time = Get(d, "simTime");
            // 45296 s is 12:34:56, so SetUTCTimestamp must send 12:34 and drop the 56 seconds.
            foreach (var (field, value) in new[] { ("time", 45296), ("dayOfYear", 100), ("year", 2023) })
                time.GetType().GetField(field).SetValue(time, value);
            Set(d, "simTime", time);
            Call(d, "SetUTCTimestamp");
            Assert.Equal(12 * 3600 + 34 * 60, User.Num("ZULU TIME"));
            Assert.Equal(100, User.Num("ZULU DAY OF YEAR"));
            Assert.Equal(2023, User.Num("ZULU YEAR"));
        }
    }
}

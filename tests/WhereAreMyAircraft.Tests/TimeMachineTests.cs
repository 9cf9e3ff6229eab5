using System;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Microsoft.FlightSimulator.SimConnect;
using WhereAreMyAircraft.Database;
using Xunit;

namespace WhereAreMyAircraft.Tests
{
    public class TimeMachineTests
    {
        /// <summary>
        /// Object 1 is the user's aircraft. Its SIMULATION RATE is the rate the time machine sets.
        /// </summary>
        private static double Rate() => StandIn.Object(1).Num("SIMULATION RATE");

        private static void Fly(double lat) => StandIn.Run("set PLANE LATITUDE = " + lat.ToString(CultureInfo.InvariantCulture));

        /// <summary>The rate reaches this value and holds it.</summary>
        private static void RateSettles(double rate)
        {
            Assert.True(TestEnv.Pump(() => Rate() == rate, 2000), "rate " + Rate() + ", expected " + rate);
            // After reaching the value, the rate is watched for another 300 ms to show it has
            // stopped changing.
            TestEnv.Pump(() => false, 300);
            Assert.Equal(rate, Rate());
        }

        /// <summary>A plan north along longitude 8: departure 46, a waypoint at 47, arrival 48 (60 nm apart).</summary>
        private static MainDialog FlyPlan(string dir, double lat, string more = "")
        {
            // Degree spacing on one meridian means every 0.1 degrees of latitude is 6 nm along the
            // plan.
            return KmlTests.Connect(dir, "flightplan " + KmlTests.Plan(dir, 46, 47, 48) + "\nPLANE LATITUDE = " + lat.ToString(CultureInfo.InvariantCulture) + "\n" + more);
        }

        [Fact]
        public void TimeMachineSpeedsUpBetweenWaypointsAndPausesNearArrival()
        {
            string dir = TestEnv.NewProfile();
            Definitions p = Definitions.Instance;
            p.TimeMachine = true;
            p.MaxAcceleration = 4;
            p.AutoPause = true;
            p.PauseDistance = 5;
            MainDialog d = FlyPlan(dir, 46);
            RateSettles(1);      // at departure
            Fly(46.5);           // 30 nm out: 2, 4 and no more
            RateSettles(4);
            Fly(46.9);           // 6 nm before the middle waypoint
            RateSettles(1);
            Fly(47.4);           // 24 nm past it
            RateSettles(4);
            Fly(47.75);          // 15 nm before arrival: stepped back to 1 and kept there
            RateSettles(1);
            Fly(47.95);          // within PauseDistance: paused, once
            // 47.95 is 3 nm from arrival, inside the 5 nm PauseDistance.
            Assert.True(TestEnv.Pump(() => StandIn.State("Pause") == 1, 2000));
            StandIn.Run("event Pause 0");
            TestEnv.Pump(() => false, 400);
            Assert.Equal(0u, StandIn.State("Pause"));
            // After the user unpauses, the pause stays off and PAUSE_ON was sent once in all, so
            // staying near arrival does not pause again.
            Assert.Single(StandIn.Log, l => l.Contains("<- TransmitClientEvent") && l.Contains("PAUSE_ON"));

            // switched off at full speed: back to 1
            Fly(46.5);
            RateSettles(4);
            ((CheckBox)TestEnv.Get(d, "cbActivateTM")).Checked = false;
            RateSettles(1);
            Assert.False(p.TimeMachine);
        }

        [Fact]
        public void TimeMachineIsSwitchedOffWhenTheRateIsNotReported()
        {
            string dir = TestEnv.NewProfile();
            Definitions.Instance.TimeMachine = true;
            using (KmlTests.Dismisser shown = new KmlTests.Dismisser(300))
            {
                MainDialog d = KmlTests.Connect(dir, "SIMULATION RATE = 0\n");
                TestEnv.Pump(() => false, 1000);
                // once from the start, once from switching it off; none from inside the message
                Assert.Equal(2, shown.Texts.Count);
                CheckBox tm = (CheckBox)TestEnv.Get(d, "cbActivateTM");
                // The checkbox is cleared and disabled, and the setting is off, so the time
                // machine cannot be turned back on.
                Assert.False(tm.Checked || tm.Enabled || Definitions.Instance.TimeMachine);
                Assert.Contains(shown.Texts, t => t.Contains("Time Machine has been disabled: SimConnect doesn't report the simulation rate!"));
            }
        }

        [Fact]
        public void TimeMachineSettingsAreSavedAndUsed()
        {
            string dir = TestEnv.NewProfile();
            TestEnv.Click(MainDialog.Instance, "ibTimeMachine_Click");
            TimeMachineSettings form = Application.OpenForms.OfType<TimeMachineSettings>().Single();
            PropertyGrid grid = (PropertyGrid)form.Controls["grid"];
            GridItem root = grid.SelectedGridItem;
            while (root.Parent != null) root = root.Parent;
            // The grid groups properties under categories, so the settings are the root's
            // grandchildren. The eleven labels are sorted ordinally so the check does not depend
            // on grid order.
            GridItem[] shown = root.GridItems.Cast<GridItem>().SelectMany(c => c.GridItems.Cast<GridItem>()).ToArray();
            Assert.Equal(new[] { "AutoPause", "AutostartDistanceArrival", "AutostartDistanceDeparture", "CrossTrackDistance", "CrossTrackDistanceMin", "MaxAcceleration",
                "MonitorCrossTrack", "PauseDistance", "ShowAccelerationNotice", "WaypointDistanceFrom", "WaypointDistanceTo" }, shown.Select(i => i.Label).OrderBy(x => x, StringComparer.Ordinal));
            // The value is passed as a long. TimeMachine is turned on before closing so that it is
            // saved as well.
            shown.Single(i => i.Label == "MaxAcceleration").PropertyDescriptor.SetValue(grid.SelectedObject, 2L);
            Definitions.Instance.TimeMachine = true;
            form.Close();

            // the next start reads them
            TestEnv.CloseDialog();
            Definitions.Instance.CloseDatabase();
            typeof(Definitions).GetField("instance", TestEnv.All).SetValue(null, null);
            // The user starts 30 nm from both departure and waypoint, where the plain test reached
            // 4, so a rate of 2 shows that the reloaded maximum is in use.
            FlyPlan(dir, 46.5);
            Assert.Equal(2, Definitions.Instance.MaxAcceleration);
            RateSettles(2);
        }

        [Fact]
        public void CrossTrackHoldsBetweenItsTwoLimitsAndTheRateStaysWithinItsBounds()
        {
            string dir = TestEnv.NewProfile();
            Definitions p = Definitions.Instance;
            p.TimeMachine = true;
            p.MaxAcceleration = 4;
            // Cross-track distance is set in feet: nm * NmInFeet.
            p.MonitorCrossTrack = true;   // limits 1 and 2 nm
            Action<double> offTrack = nm => StandIn.Run("set GPS WP CROSS TRK = " + (nm * Definitions.NmInFeet).ToString(CultureInfo.InvariantCulture));
            FlyPlan(dir, 46.5, "GPS WP CROSS TRK = " + (1.5 * Definitions.NmInFeet).ToString(CultureInfo.InvariantCulture) + "\n");
            RateSettles(1);      // between the limits: no change
            offTrack(0.5);
            RateSettles(4);      // back on track: up to MaxAcceleration
            offTrack(1.5);
            // Back between the limits the rate keeps its last value, here 4.
            RateSettles(4);
            offTrack(2.5);
            RateSettles(1);      // too far off: down to 1, not below
            offTrack(1.5);
            // Between the limits again, the rate stays at 1.
            RateSettles(1);
        }

        [Fact]
        public void MenuShowsTheSavedPositionsPageByPage()
        {
            string dir = TestEnv.NewProfile();
            Definitions p = Definitions.Instance;
            MainDialog d = MainDialog.Instance;
            // Called directly to build the menu without a connection.
            TestEnv.Call(d, "CreateSimMenu");   // unconnected, nothing saved: one empty page
            Assert.Equal(1, ((SimulatorMenu)TestEnv.Get(d, "currentMenu")).Pages);
            TestEnv.CloseDialog();

            // Ten positions make two pages of at most eight. Page 1 shows the first eight
            // DisplayStr values in database order.
            for (int i = 0; i < 10; i++)
                p.database.positions.Add(new AircraftPosition { guid = "G" + i, title = "Plane " + i, timestamp = new DateTime(2024, 1, 1).AddHours(-i) });
            d = KmlTests.Connect(dir, "");
            string[] names = p.database.positions.Select(x => x.DisplayStr).ToArray();
            Func<string, string[]> answer = command =>
            {
                StandIn.Run(command);
                Assert.True(TestEnv.Pump(() => StandIn.Menu != null, 2000));
                return StandIn.Menu.Split('|');
            };
            // The menu begins with a title and a page line, followed by Close, Next page and the
            // entries.
            Assert.Equal(new[] { "Where are my aircraft?", "Saved positions 1/2", "Close", "Next page" }.Concat(names.Take(8)), answer("key Shift+F11"));
            // Choices count from Close as 1, so "menu 2" is Next page. On the last page it wraps
            // back to 1/2.
            Assert.Equal(new[] { "Where are my aircraft?", "Saved positions 2/2", "Close", "Next page" }.Concat(names.Skip(8)), answer("menu 2"));
            Assert.Equal("Saved positions 1/2", answer("menu 2")[1]);
            StandIn.Run("menu 1");
            Assert.True(TestEnv.Pump(() => TestEnv.Get(d, "currentMenu") == null, 2000));
            Assert.Null(StandIn.Menu);
            Assert.Equal("Saved positions 1/2", answer("key Shift+F11")[1]);
        }
    }
}

/*
 * Tests the main dialog's four toggles and its settings window against the StandIn simulator.
 * Saved writes a profile to disk and drops the Definitions singleton, so the dialog under test
 * reads it the way it would at a real start. Each test calls the dialog's private handlers by name
 * through TestEnv.Click, reads its private fields through TestEnv.Get and waits for simulator
 * traffic with TestEnv.Pump. Windows opened by a handler are closed from WinForms timers, because
 * the handler call returns only after they close.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.FlightSimulator.SimConnect;
using Newtonsoft.Json;
using WhereAreMyAircraft.Database;
using Xunit;

namespace WhereAreMyAircraft.Tests
{
    public class ToggleTests
    {
        const string World = "user\nTITLE = Cessna 172\nPLANE LATITUDE = 47.4564\nPLANE LONGITUDE = 8.55\nPLANE ALTITUDE = 1417\nSIM ON GROUND = 1\n" +
            "SIMULATION RATE = 1\nWING SPAN = 36\nBRAKE PARKING INDICATOR = 0\n";

        /// <summary>A fresh profile with settings and positions on disk, read at the next start.</summary>
        static Definitions Saved(Action<Definitions> change)
        {
            TestEnv.NewProfile();
            Definitions p = Definitions.Instance;
            change(p);
            p.WriteXML();
            p.WritePositionDatabase(false);
            p.CloseDatabase();
            // Clearing the private static instance field makes the next Definitions.Instance build
            // a new object, which reads back what was just written.
            typeof(Definitions).GetField("instance", TestEnv.All).SetValue(null, null);
            return Definitions.Instance;
        }

        static object Image(MainDialog d, string box) => ((PictureBox)TestEnv.Get(d, box)).Image;

        [Fact]
        public void TogglesActAndAreSaved()
        {
            StandIn.Reset();
            AircraftPosition live = new AircraftPosition { guid = "L1", title = "Cessna 172", latitude = 47.4570, longitude = 8.5510, altitude = 1417, type = DATABASE_POSITION_TYPE.LIVE };
            Definitions p = Saved(x => { x.Autowarp = true; x.database.positions.Add(live); });
            TestEnv.World(Path.GetDirectoryName(p.configPath), World);
            MainDialog d = MainDialog.Instance;

            // autostart: connects at once
            TestEnv.Click(d, "pbAutostart_Click");
            Assert.NotNull(TestEnv.Get(d, "simconnect"));
            // autowarp, saved on: the user is warped once to the live place of the same aircraft
            Assert.True(TestEnv.Pump(() => StandIn.Object(1).Latitude == live.latitude && StandIn.Object(1).Longitude == live.longitude));
            // The user is moved back and the test waits 1.5 s: the latitude staying put shows that
            // the warp is not repeated.
            StandIn.Run("set PLANE LATITUDE = 47.4564");
            StandIn.Run("set PLANE LONGITUDE = 8.55");
            TestEnv.Pump(() => false, 1500);
            Assert.Equal(47.4564, StandIn.Object(1).Latitude);

            // autosave: setting the parking brake saves the position
            TestEnv.Click(d, "pbAutosave_Click");
            StandIn.Run("set BRAKE PARKING INDICATOR = 1");
            // Setting the brake adds one position beside L1, so the count goes from 1 to 2.
            Assert.True(TestEnv.Pump(() => p.database.positions.Count == 2, 3000));
            Assert.Equal(47.4564, p.database.positions.Single(x => x.guid != "L1").latitude, 6);

            // auto-minimize: 31 idle ticks of about 1.1 s
            TestEnv.Click(d, "pbAutoMinimize_Click");
            Timer minimize = (Timer)TestEnv.Get(d, "minimizeTimer");
            Assert.True(minimize.Enabled);
            // The ticks are called directly rather than waited for, so the count is exact: after
            // 30 ticks the window is still not minimized.
            for (int i = 0; i < 30; i++) TestEnv.Click(d, "minimizeTimer_Tick");
            Assert.NotEqual(FormWindowState.Minimized, d.WindowState);
            TestEnv.Click(d, "minimizeTimer_Tick");
            Assert.Equal(FormWindowState.Minimized, d.WindowState);
            // a cancelled flight plan dialog lets the countdown go on
            Timer cancel = new Timer { Interval = 100, Enabled = true };
            cancel.Tick += (s, e) => { foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f != d).ToList()) f.Close(); };
            TestEnv.Click(d, "buttonFlightPlan_Click");
            cancel.Dispose();
            Assert.True(minimize.Enabled);

            // autostart: the simulator quits, the program shuts down after it
            StandIn.Run("quit");
            Timer shutdown = (Timer)TestEnv.Get(d, "shutdownTimer");
            Assert.True(TestEnv.Pump(() => shutdown.Enabled, 2000));
            // the countdown shuts the dialog down itself on the tick after the tenth
            for (int i = 0; i < 10; i++) TestEnv.Click(d, "shutdownTimer_Tick");
            Assert.True(shutdown.Enabled);
            TestEnv.Click(d, "shutdownTimer_Tick");
            Assert.False(shutdown.Enabled);
            // The dialog's private static instance being null shows that the shutdown went
            // through.
            Assert.Null(TestEnv.Get(typeof(MainDialog), "instance"));
            Definitions reread = new Definitions();
            // All four flags read true from disk: Autowarp from Saved, the other three from the
            // toggle clicks above.
            Assert.Equal((true, true, true, true), (reread.Autostart, reread.Autowarp, reread.Autosave, reread.Autominimize));
            reread.CloseDatabase();
        }

        [Fact]
        public void FlagsAreInvertedAtStartSoTheyStay()
        {
            Saved(x => { x.Autowarp = true; x.Autominimize = true; });
            MainDialog d = MainDialog.Instance;
            Definitions p = Definitions.Instance;
            Assert.Equal((true, true, false), (p.Autowarp, p.Autominimize, p.Autosave));
            object on = MoveTests.On;
            // Each picture is compared by reference with the on image: the two flags saved on show
            // as on, and Autosave shows as off.
            Assert.Equal((true, true, false), (Image(d, "pbAutowarp") == on, Image(d, "pbAutoMinimize") == on, Image(d, "pbAutosave") == on));
            // With Autominimize saved on, the minimize countdown runs without any click.
            Assert.True(((Timer)TestEnv.Get(d, "minimizeTimer")).Enabled);
        }

        [Fact]
        public void SettingsWindowSavesTheGeneralSettings()
        {
            TestEnv.NewProfile();
            MainDialog d = MainDialog.Instance;
            string[] shown = null;
            Timer t = new Timer { Interval = 200 };
            // This tick polls every 200 ms until AppSettings is open, then stops itself before
            // working on it.
            t.Tick += (s, e) =>
            {
                Form f = Application.OpenForms.OfType<AppSettings>().FirstOrDefault();
                if (f == null) return;
                t.Stop();
                PropertyGrid grid = (PropertyGrid)f.Controls.Find("propertyGrid", true)[0];
                GridItem root = grid.SelectedGridItem;
                while (root.Parent != null) root = root.Parent;
                // Single asserts that the top of the grid holds exactly one category, and the
                // general settings are the entries under it.
                GridItem general = root.GridItems.Cast<GridItem>().Single();
                shown = general.GridItems.Cast<GridItem>().Select(g => g.Label).ToArray();
                general.GridItems["MinDuration"].PropertyDescriptor.SetValue(grid.SelectedObject, 9.5);
                ((Button)f.Controls.Find("buttonScan", true)[0]).PerformClick();
                // The scan button must open exactly one SceneryScanner window.
                Assert.Single(Application.OpenForms.OfType<SceneryScanner>()).Close();
                f.Close();
            };
            t.Start();
            TestEnv.Click(d, "buttonSettings_Click");
            t.Dispose();
            Assert.Contains("MinDuration", shown);
            Assert.Contains("KeepOriginalScreenshots", shown);
            Assert.DoesNotContain("Autowarp", shown);
            Definitions reread = new Definitions();
            // A new Definitions reads the settings from disk again, which shows that 9.5 was
            // saved.
            Assert.Equal(9.5, reread.MinDuration);
            reread.CloseDatabase();
        }
    }
}

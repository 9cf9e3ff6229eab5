/*
 * Checks how held keys and simulator key events move the user aircraft or a locked scenery object.
 * Key messages are fed straight into the filter KeyboardHook keeps in a private static field, and
 * movement is read from the object positions StandIn reports. Connect shows the dialog so that
 * filter is active. When given a placement, it also waits until the placed object exists in the
 * simulator. One test stops the dialog's timers and calls their tick handlers through reflection,
 * so each step can be measured on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.FlightSimulator.SimConnect;
using WhereAreMyAircraft.Database;
using WhereAreMyAircraft.Helpers;
using Xunit;

namespace WhereAreMyAircraft.Tests
{
    public class MoveTests
    {
        /// <summary>
        /// The model line makes Fuel Drum available for placing; the user starts on the ground,
        /// heading true north.
        /// </summary>
        const string World = "model Fuel Drum\nuser\nTITLE = Cessna 172\nPLANE LATITUDE = 47.4564\nPLANE LONGITUDE = 8.55\nPLANE ALTITUDE = 1417\n" +
            "PLANE HEADING DEGREES TRUE = 0\nSIM ON GROUND = 1\nSIMULATION RATE = 1\nWING SPAN = 36\n";

        /// <summary>Connected and shown (minimized): the key filter runs.</summary>
        static MainDialog Connect(Func<ObjectPosition> place = null)
        {
            StandIn.Reset();
            TestEnv.World(TestEnv.NewProfile(), World);
            // The placement runs after the profile exists but before connecting, so the object is
            // already stored when the dialog loads.
            ObjectPosition drum = place?.Invoke();
            MainDialog d = MainDialog.Instance;
            d.WindowState = FormWindowState.Minimized;
            d.Show();
            TestEnv.Click(d, "buttonLoad_Click");
            // Waits for the user position and, if a drum was placed, for its guid in the static
            // objects read through CargoTests.Static.
            Assert.True(TestEnv.Pump(() => TestEnv.Get(d, "userPosition") != null && (drum == null || CargoTests.Static(d).ContainsKey(drum.guid))));
            return d;
        }

        /// <summary>A key message through the program's key filter.</summary>
        static void Key(MainDialog d, Keys key, bool down, long lParam = 0)
        {
            IMessageFilter filter = (IMessageFilter)typeof(KeyboardHook).GetField("filter", TestEnv.All).GetValue(null);
            // 0x100 and 0x101 are WM_KEYDOWN and WM_KEYUP; the key goes in wParam and the scan
            // data in lParam.
            Message m = Message.Create(d.Handle, down ? 0x100 : 0x101, (IntPtr)(int)key, (IntPtr)lParam);
            filter.PreFilterMessage(ref m);
        }

        /// <summary>
        /// Presses or releases Ctrl, Shift and the given key together, in that order.
        /// </summary>
        static void Keys3(MainDialog d, Keys key, bool down)
        {
            // as Mono on X11 sends them: X key codes, bit 24 set for either Ctrl
            Key(d, Keys.ControlKey, down, 0x25 << 16 | 1 << 24);
            Key(d, Keys.ShiftKey, down, 0x32 << 16);
            Key(d, key, down);
        }

        internal static object On => TestEnv.Get(typeof(MainDialog).Assembly.GetType("WhereAreMyAircraft.Properties.Resources"), "WAMA_on");

        [Fact]
        public void HeldKeysMoveTheOwnAircraft()
        {
            MainDialog d = Connect();
            Keys3(d, Keys.Up, true);
            TestEnv.Pump(() => false, 500);
            Keys3(d, Keys.Up, false);
            // Without the move toggle, held keys send no position writes to the simulator.
            Assert.DoesNotContain(StandIn.Log, l => l.Contains("SetDataOnSimObject MOVE_STRUCT"));

            // Clicking the own-aircraft toggle lets the same keys move the user aircraft.
            TestEnv.Click(d, "pbMoveOwnAc_Click");
            Assert.Same(On, ((PictureBox)TestEnv.Get(d, "pbMoveOwnAc")).Image);
            Keys3(d, Keys.Up, true);
            List<double> lats = new List<double>();
            Assert.True(TestEnv.Pump(() =>
            {
                // Object 1 is the user aircraft, the one the World script describes after its user
                // line.
                double lat = StandIn.Object(1).Latitude;
                // Only changed latitudes are collected, so five entries mean four moves.
                if (lats.Count == 0 || lats.Last() != lat) lats.Add(lat);
                return lats.Count >= 5;
            }, 3000));
            // forward (north), in growing steps
            for (int i = 2; i < lats.Count; i++) Assert.True(lats[i] - lats[i - 1] > lats[i - 1] - lats[i - 2]);
            // Releasing Up alone stops the movement timer and resets the step to 1, while Ctrl and
            // Shift stay held.
            Key(d, Keys.Up, false);
            Assert.True(TestEnv.Pump(() => !d.movementTimer.Enabled, 1000));
            Assert.Equal(1, d.stepSize);
            double stopped = StandIn.Object(1).Latitude;
            // No further move arrives after the stop.
            TestEnv.Pump(() => false, 400);
            Assert.Equal(stopped, StandIn.Object(1).Latitude);

            // Page Up with Ctrl and Shift still down climbs; Keys3 then releases all three.
            Key(d, Keys.Prior, true);
            Assert.True(TestEnv.Pump(() => StandIn.Object(1).Altitude > 1417, 1000));
            Keys3(d, Keys.Prior, false);
        }

        [Fact]
        public void SameKeysMoveALockedObject()
        {
            ObjectPosition drum = null;
            MainDialog d = Connect(() =>
            {
                // The drum goes 100 feet due north of the user, the distance converted to nautical
                // miles for GeoCalc.
                GeoLocation at = GeoCalc.FindPointAtDistanceFrom(new GeoLocation(47.4564, 8.55, 1417), 0, 100 / Definitions.NmInFeet);
                at.Title = "Fuel Drum";
                return drum = Definitions.Instance.AddSceneryToDataBase(Definitions.Instance.AddSceneToDataBase("Yard").guid, at);
            });
            uint id = CargoTests.Static(d)[drum.guid].objectId;
            double lon = StandIn.Object(id).Longitude, lat = StandIn.Object(id).Latitude, moved = 0, movedLat = 0;
            bool lockedWithoutSelection = true, movedByKeys = false;
            // The click below returns only after the editor closes, so a timer started first
            // drives the editor in between; its results are kept in locals and asserted
            // afterwards.
            Timer t = new Timer { Interval = 100 };
            t.Tick += (s, e) =>
            {
                t.Stop();
                DatabaseEditor ed = DatabaseEditor.Instance;
                Button shift = ed.Controls.OfType<Button>().First(c => c.Text == "Shift");
                // Shift with nothing selected locks no object.
                shift.PerformClick();
                lockedWithoutSelection = TestEnv.Get(d, "lockedObject") != null;
                ((ListBox)TestEnv.Get(ed, "sceneList")).SelectedIndex = 0;
                ((ListBox)TestEnv.Get(ed, "objectList")).SelectedIndex = 0;
                // With the scene and its object selected, Shift locks the drum so the keys move it
                // instead of the user.
                shift.PerformClick();
                Keys3(d, Keys.Right, true);
                // Moving more than 0.00005 degrees east within three seconds counts as moved by
                // keys.
                movedByKeys = TestEnv.Pump(() => StandIn.Object(id).Longitude > lon + 0.00005, 3000);
                Keys3(d, Keys.Right, false);
                moved = StandIn.Object(id).Longitude;
                movedLat = StandIn.Object(id).Latitude;
                // Release writes the object's new place to the database before the editor closes.
                ed.Controls.OfType<Button>().First(c => c.Text == "Release").PerformClick();
                ed.Close();
            };
            t.Start();
            TestEnv.Click(d, "buttonDatabase_Click");
            Assert.False(lockedWithoutSelection);
            Assert.True(movedByKeys);
            // The user aircraft did not follow, and the drum kept its latitude while moving east.
            Assert.Equal(8.55, StandIn.Object(1).Longitude, 9);
            Assert.Equal(lat, movedLat, 9);
            Assert.Equal(moved, Definitions.Instance.GetSceneryObject(drum.guid).longitude, 9);
        }

        [Fact]
        public void SimulatorKeysToggleMoveAndUnfreeze()
        {
            MainDialog d = Connect();
            // Shift+F12 sent from the simulator switches the movement controls on.
            StandIn.Run("key Shift+F12");
            Assert.True(TestEnv.Pump(() => (bool)TestEnv.Get(d, "movementControlsActive"), 2000));
            // Numpad 8 with Shift and Ctrl steps north once.
            StandIn.Run("key Shift+Ctrl+Num_8");
            Assert.True(TestEnv.Pump(() => StandIn.Object(1).Latitude > 47.4564, 2000));
            // one step a key, not held there afterwards
            Assert.False(d.movementTimer.Enabled);
            StandIn.Run("key Shift+Ctrl+Num_7");
            // Numpad 7 raises the aircraft by one foot: 1417 to 1418.
            Assert.True(TestEnv.Pump(() => StandIn.Object(1).Altitude == 1418, 2000));
            // A position the simulator sets itself is not pulled back to the last movement target.
            StandIn.Run("set PLANE LATITUDE = 47.5");
            TestEnv.Pump(() => false, 300);
            Assert.Equal(47.5, StandIn.Object(1).Latitude);
            // A second Shift+F12 switches off, after which Numpad 8 moves nothing.
            StandIn.Run("key Shift+F12");
            Assert.True(TestEnv.Pump(() => !(bool)TestEnv.Get(d, "movementControlsActive"), 2000));
            StandIn.Run("key Shift+Ctrl+Num_8");
            TestEnv.Pump(() => false, 300);
            Assert.Equal(47.5, StandIn.Object(1).Latitude);

            // FreezeUser sets the latitude/longitude freeze, and Shift+Ctrl+F from the simulator
            // clears it.
            TestEnv.Call(d, "FreezeUser");
            Assert.Equal(1, StandIn.Object(1).Num("IS LATITUDE LONGITUDE FREEZE ON"));
            StandIn.Run("key Shift+Ctrl+F");
            Assert.True(TestEnv.Pump(() => StandIn.Object(1).Num("IS LATITUDE LONGITUDE FREEZE ON") == 0, 2000));
        }

        [Fact]
        public void StepsModifiersAndOppositeKeys()
        {
            // The keypress timer is stopped so ticks happen only when called, and a one-minute
            // movement interval keeps that timer from firing; the target position then shows each
            // step.
            MainDialog d = Connect();
            ((Timer)TestEnv.Get(d, "keypressTimer")).Stop();
            TestEnv.Click(d, "pbMoveOwnAc_Click");
            d.movementTimer.Interval = 60000;
            Func<string, double> target = f => (double)TestEnv.Get(TestEnv.Get(d, "targetPosition"), f);
            GeoLocation user = (GeoLocation)TestEnv.Get(d, "userPosition");
            Action tick = () => TestEnv.Click(d, "KeypressTimer_Tick");
            // Horizontal distance in feet from the user to the movement target.
            Func<double> feet = () => GeoCalc.distanceFeet(user, new GeoLocation(target("latitude"), target("longitude")));

            // steps double while held, and start at 1 again after a release
            Keys3(d, Keys.Up, true);
            var steps = new List<double>();
            for (int i = 0; i < 4; i++) { tick(); steps.Add(Math.Round(feet(), 1)); }
            // Each tick with Up held doubles the step: 1, 2, 4, 8 feet.
            Assert.Equal(new[] { 1.0, 2, 4, 8 }, steps);
            TestEnv.Click(d, "movementTimer_Tick");
            Key(d, Keys.Up, false);
            // The first tick after the release stops the movement timer and resets the step.
            tick();
            Assert.False(d.movementTimer.Enabled);
            Assert.Equal(1, d.stepSize);

            // only the left Ctrl counts: not the right one, on X11 or on Windows
            Key(d, Keys.ControlKey, false);
            Key(d, Keys.Up, true);
            foreach (long right in new long[] { 0x69 << 16 | 1 << 24, 0x1D << 16 | 1 << 24 })
            {
                // Each right-Ctrl encoding held with Up starts no movement.
                Key(d, Keys.ControlKey, true, right);
                tick();
                Assert.False(d.movementInProgress);
                Key(d, Keys.ControlKey, false, right);
            }

            // opposite keys cancel; Page Up and Home together lower
            Key(d, Keys.ControlKey, true);
            foreach (Keys k in new[] { Keys.Up, Keys.Down, Keys.Left, Keys.Right, Keys.Prior, Keys.Home }) Key(d, k, true);
            // With all six keys down, the opposite pairs leave no horizontal move, and Page Up
            // with Home still lowers.
            tick();
            Assert.True(d.movementInProgress);
            Assert.Equal(0, feet(), 6);
            // One foot below the user, the same step size a single press moves.
            Assert.Equal(user.Altitude - 1, target("altitude"));
        }
    }
}

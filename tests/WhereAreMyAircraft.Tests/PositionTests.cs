/*
 * Checks how aircraft positions are saved, saved automatically, stored as default vehicles, edited
 * and migrated to another account. Start writes a fresh profile and world script, sets Autosave
 * and connects. Positioned then waits until a user position exists and saving is allowed. Results
 * are read back from positions.json through Saved, so they show what was written to disk, not only
 * what is held in memory. Modal dialogs opened by a click are driven by a timer started before the
 * click, and private fields and handlers are reached through TestEnv reflection.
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
    public class PositionTests
    {
        const string World = "sim KittyHawk\nbuild 11\nmodel Piper Cub\nuser\nTITLE = Cessna 172\nPLANE LATITUDE = 47.4564\nPLANE LONGITUDE = 8.55\nPLANE ALTITUDE = 1417\nPLANE HEADING DEGREES TRUE = 90\nSIM ON GROUND = 1\nSIMULATION RATE = 1\nWING SPAN = 36\n";

        /// <summary>
        /// The script text is appended to World, so its timed lines change the world after
        /// connecting.
        /// </summary>
        static MainDialog Start(string script = "", bool autosave = false)
        {
            string dir = TestEnv.NewProfile();
            StandIn.Reset();
            TestEnv.World(dir, World + script);
            Definitions.Instance.Autosave = autosave;
            MainDialog d = MainDialog.Instance;
            d.WindowState = FormWindowState.Minimized;
            TestEnv.Click(d, "buttonLoad_Click");
            return d;
        }

        static bool Positioned(MainDialog d)
        {
            return TestEnv.Pump(() => TestEnv.Get(d, "userPosition") != null && d.SavePossible, 5000);
        }

        static PositionDatabase Saved()
        {
            // Deserializes the database as stored on disk, separate from the in-memory
            // Definitions.Instance.database.
            return JsonConvert.DeserializeObject<PositionDatabase>(File.ReadAllText(Path.Combine(Definitions.Instance.configPath, "positions.json")));
        }

        [Fact]
        public void SaveStoresPositionFlightFileAndComboEntry()
        {
            MainDialog d = Start();
            TestEnv.Click(d, "buttonSave_Click");   // no position received yet: nothing happens
            Assert.Empty(Definitions.Instance.database.positions);
            Assert.True(Positioned(d), string.Join("\n", StandIn.Log));
            TestEnv.Click(d, "buttonSave_Click");

            AircraftPosition pos = Assert.Single(Saved().positions);
            Assert.Equal("Cessna 172", pos.title);
            Assert.Equal(47.4564, pos.latitude, 4);
            // The flight file is named after the position's guid and placed in the program's
            // documents folder.
            Assert.Equal(Path.Combine(Definitions.Instance.wamaDocumentsPath, "POSFLIGHT_" + pos.guid + ".FLT"), pos.flightFile);
            // Flight files are written from a queue, so an empty queue means this one has been
            // written.
            Assert.True(TestEnv.Pump(() => ((System.Collections.IList)TestEnv.Get(d, "SavedFlightsFIFO")).Count == 0, 5000));
            // Read as ISO-8859-1, the encoding the test expects the flight file in.
            string flight = File.ReadAllText(pos.flightFile, System.Text.Encoding.GetEncoding("ISO-8859-1"));
            Assert.Contains("FirstFlightState=PREFLIGHT_PUSHBACK", flight);
            Assert.Contains("[ATC_AgentManager]", flight);
            Assert.Contains("UseLiveWeather=True", flight);
            ComboBox combo = (ComboBox)TestEnv.Get(d, "comboBoxPlaneModels");
            // The combo's single entry carries the saved position's guid.
            Assert.Equal(pos.guid, ((ComboItem)Assert.Single(combo.Items)).guid);
            Assert.Contains(StandIn.Log, l => l.Contains("Position saved"));

            // Moving forward makes saving impossible again.
            StandIn.Run("set VELOCITY BODY Z = 20");
            Assert.True(TestEnv.Pump(() => !d.SavePossible, 3000));
        }

        [Fact]
        public void AutosaveOnParkingBrakeSavesOnce()
        {
            // The parking brake starts released and is set once during the run; with Autosave on,
            // that triggers the save.
            MainDialog d = Start("BRAKE PARKING INDICATOR = 0\n@1.5 set BRAKE PARKING INDICATOR = 1\n", true);
            Assert.True(TestEnv.Pump(() => Definitions.Instance.database.positions.Count == 1, 5000), string.Join("\n", StandIn.Log));
            // Pumping longer shows that no second save follows for the same brake.
            TestEnv.Pump(() => false, 1500);
            Assert.Equal("Cessna 172", Assert.Single(Saved().positions).title);
        }

        [Fact]
        public void TriggerFromSimulatorSaves()
        {
            // This simulator event triggers a save without Autosave.
            MainDialog d = Start("@1.5 simevent TOGGLE_WATER_BALLAST_VALVE\n");
            Assert.True(TestEnv.Pump(() => Definitions.Instance.database.positions.Count == 1, 5000), string.Join("\n", StandIn.Log));
            Assert.Single(Saved().positions);
        }

        [Fact]
        public void DefaultVehicleIsStoredAndLeaveFollowsIt()
        {
            // Tow plane release stores the current aircraft as default vehicle; the title then
            // changes to another aircraft.
            MainDialog d = Start("@1.5 simevent TOW_PLANE_RELEASE\n@2.5 set TITLE = Piper Cub\n");
            Button leave = (Button)TestEnv.Get(d, "bLeave");
            Assert.True(TestEnv.Pump(() => Definitions.Instance.database.defaultVehicle != null, 5000), string.Join("\n", StandIn.Log));
            AircraftPosition def = Saved().defaultVehicle;
            Assert.Equal("Cessna 172", def.title);
            Assert.EndsWith("POSFLIGHT_DEFAULT.FLT", def.flightFile);
            Assert.True(Definitions.Instance.IsDefaultVehicle("Cessna 172"));
            // Leave stays disabled while the default vehicle is loaded and is enabled once another
            // aircraft is.
            Assert.False(leave.Enabled);
            Assert.True(TestEnv.Pump(() => leave.Enabled, 3000));
        }

        [Fact]
        public void DatabaseEditorEditsPositionsAndScenes()
        {
            string dir = TestEnv.NewProfile();
            // Community aircraft folder under the XDG data path set below, from which the editor's
            // AI model list comes.
            string cfg = Path.Combine(dir, "data/Packages/Microsoft.FlightSimulator_8wekyb3d8bbwe/LocalCache/Packages/Community/cub/SimObjects/Airplanes/cub");
            Directory.CreateDirectory(cfg);
            // Only the [FLTSIM.n] titles become models, with quotes and the trailing comment
            // stripped, giving Piper Cub Red and Piper Cub.
            File.WriteAllText(Path.Combine(cfg, "aircraft.cfg"), "[VERSION]\ntitle=No\n[FLTSIM.0]\ntitle = \"Piper Cub Red\" ; red\n[FLTSIM.1]\ntitle=Piper Cub\n");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(dir, "data"));
            PositionDatabase db = Definitions.Instance.database;
            // A has a timestamp, so it sorts before B, and it is expected to be parked as a static
            // aircraft after connecting.
            AircraftPosition a = new AircraftPosition { guid = "A", title = "Piper Cub", latitude = 47.4570, longitude = 8.55, timestamp = DateTime.Now };
            AircraftPosition b = new AircraftPosition { guid = "B", title = "Cessna 152", latitude = 47.46, longitude = 8.56 };
            db.positions.AddRange(new[] { a, b });
            Scene scene = new Scene { guid = "S", title = "LSZH cargo", active = true };
            scene.scenery.Add(new ObjectPosition { guid = "O", title = "Fuel Drum", latitude = 47.4566, longitude = 8.5502 });
            db.scenes.Add(scene);
            Definitions.Instance.gateinfo.AddAirport(new AirportInformation { icao = "LSGG", latitude = 46.2381, longitude = 6.1089 });
            StandIn.Reset();
            TestEnv.World(dir, World + "model Fuel Drum\n");
            MainDialog d = MainDialog.Instance;
            d.WindowState = FormWindowState.Minimized;
            TestEnv.Click(d, "buttonLoad_Click");
            System.Collections.Generic.Dictionary<string, StaticObject> objects = (System.Collections.Generic.Dictionary<string, StaticObject>)TestEnv.Get(d, "staticObjects");
            System.Collections.Generic.List<StaticAircraft> parked = (System.Collections.Generic.List<StaticAircraft>)TestEnv.Get(d, "staticAircraft");
            // Waits until saving is allowed, the scene object has a real id instead of createId,
            // and A is parked.
            Assert.True(TestEnv.Pump(() => d.SavePossible && objects.ContainsKey("O") && objects["O"].objectId != Definitions.createId && parked.Exists(p => p.guid == "A"), 5000));
            uint objectId = objects["O"].objectId;
            uint parkedId = parked.Find(p => p.guid == "A").objectId;
            // Setting B as the position to load makes the editor select it when it opens.
            TestEnv.Set(d, "posToLoad", new StaticAircraft("B", b.title, null, b.GetLoc(), false));

            string selected = null, transit = null;
            bool locked = false;
            object[] models = null;
            Timer t = new Timer { Interval = 100 };
            t.Tick += (s, e) =>
            {
                t.Stop();
                DatabaseEditor ed = DatabaseEditor.Instance;
                ListBox positions = (ListBox)TestEnv.Get(ed, "positionList");
                selected = ((ComboItem)positions.SelectedItem).guid;
                ComboBox box = (ComboBox)TestEnv.Get(ed, "aiModelBox");
                models = box.Items.Cast<object>().ToArray();
                box.SelectedItem = "Piper Cub Red";
                // Choosing a model stores it as B's aiModel.
                TestEnv.Call(ed, "ModelChosen", null, EventArgs.Empty);
                positions.SelectedIndex = 0;
                // Index 0 is then A; deleting it removes its parked aircraft from the simulator.
                TestEnv.Call(ed, "DeleteClick", null, EventArgs.Empty);
                positions.SelectedIndex = 0;
                ((TextBox)TestEnv.Get(ed, "icaoBox")).Text = "lsgg";
                TestEnv.Call(ed, "SendClick", null, EventArgs.Empty);
                transit = ((Label)TestEnv.Get(ed, "transitLabel")).Text;
                // Warping to the position and then to the scene object each write a
                // SET_POSITIONSTRUCT on object 0, two in all.
                TestEnv.Call(ed, "WarpClick", null, EventArgs.Empty);
                ((ListBox)TestEnv.Get(ed, "sceneList")).SelectedIndex = 0;
                ((ListBox)TestEnv.Get(ed, "objectList")).SelectedIndex = 0;
                ((Button)TestEnv.Get(ed, "warpObjectButton")).PerformClick();
                ed.Controls.OfType<Button>().First(c => c.Text == "Lock").PerformClick();
                locked = TestEnv.Get(d, "lockedObject") != null;
                ed.Controls.OfType<Button>().First(c => c.Text == "Release").PerformClick();
                ((CheckBox)TestEnv.Get(ed, "activeBox")).Checked = false;
                TestEnv.Call(ed, "ActiveClick", null, EventArgs.Empty);
                ed.Close();
            };
            t.Start();
            TestEnv.Click(d, "buttonDatabase_Click");
            // Cleared so later tests do not find this profile's aircraft.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);

            Assert.Equal("B", selected);
            Assert.Equal(new object[] { "", "Piper Cub", "Piper Cub Red" }, models);
            Assert.Equal("In transit", transit);
            Assert.True(locked);
            Assert.Null(TestEnv.Get(d, "lockedObject"));
            Assert.Contains(StandIn.Log, l => l.Contains("AIRemoveObject " + objectId));
            // The trailing space keeps a longer id with the same leading digits from matching.
            Assert.Contains(StandIn.Log, l => l.Contains("AIRemoveObject " + parkedId + " "));
            PositionDatabase saved = Saved();
            Assert.Equal("Piper Cub Red", Assert.Single(saved.positions).aiModel);
            Assert.False(saved.scenes[0].active);
            ComboBox combo = (ComboBox)TestEnv.Get(d, "comboBoxPlaneModels");
            Assert.Equal("B", ((ComboItem)Assert.Single(combo.Items)).guid);
            Assert.Contains(StandIn.Log, l => l.Contains("AICreateEnrouteATCAircraft \"Piper Cub Red\""));
            Assert.Equal(2, StandIn.Log.Count(l => l.Contains("SetDataOnSimObject SET_POSITIONSTRUCT 0")));
        }

        [Fact]
        public void RightClickOnComboSelectsPickedPosition()
        {
            TestEnv.NewProfile();
            // A has a timestamp and is preselected as the newest position.
            Definitions.Instance.database.positions.Add(new AircraftPosition { guid = "A", title = "Piper Cub", timestamp = DateTime.Now });
            Definitions.Instance.database.positions.Add(new AircraftPosition { guid = "B", title = "Cessna 152" });
            MainDialog d = MainDialog.Instance;
            ComboBox combo = (ComboBox)TestEnv.Get(d, "comboBoxPlaneModels");
            Assert.Equal("A", ((ComboItem)combo.SelectedItem).guid);
            // Right-clicking the combo opens the position picker.
            TestEnv.Call(d, "comboBoxPlaneModels_MouseDown", null, new MouseEventArgs(MouseButtons.Right, 1, 0, 0, 0));
            SelectPosition w = SelectPosition.Instance;
            Assert.True(w.Visible);
            ((ListBox)TestEnv.Get(w, "list")).SelectedIndex = 1;
            TestEnv.Call(w, "Picked", null, EventArgs.Empty);
            Assert.Equal("B", ((ComboItem)combo.SelectedItem).guid);
            // Picking selects B in the combo and disposes the picker.
            Assert.True(w.IsDisposed);
        }

        [Fact]
        public void ChangedAccountIsMigratedAtStart()
        {
            TestEnv.NewProfile();
            // A flight file under another account's home directory.
            Definitions.Instance.database.positions.Add(new AircraftPosition { guid = "A", title = "Piper Cub", flightFile = "/home/old/WhereAreMyAircraft/POSFLIGHT_A.FLT" });
            Definitions.Instance.WritePositionDatabase(false);
            // Clearing the Definitions singleton makes the next access load the written database
            // again.
            typeof(Definitions).GetField("instance", TestEnv.All).SetValue(null, null);
            MainDialog d = MainDialog.Instance;
            bool shown = false;
            // FormLoading shows the migration dialog and waits on it, so the timer finds it and
            // clicks OK.
            Timer t = new Timer { Interval = 100 };
            t.Tick += (s, e) =>
            {
                t.Stop();
                Form m = Application.OpenForms.OfType<MigrateAccount>().FirstOrDefault();
                shown = m != null;
                if (shown) ((Button)m.Controls["buttonOk"]).PerformClick();
            };
            t.Start();
            TestEnv.Call(d, "FormLoading", null, EventArgs.Empty);
            Assert.True(shown);
            // The flight file now lies under the current documents folder.
            Assert.Equal(Path.Combine(Definitions.Instance.documentsPath, "WhereAreMyAircraft", "POSFLIGHT_A.FLT"), Saved().positions[0].flightFile);
        }

        [Fact]
        public void PositionRules()
        {
            MainDialog d = Start();
            Assert.True(TestEnv.Pump(() => TestEnv.Get(d, "simconnect") != null, 3000));
            Definitions p = Definitions.Instance;
            GeoLocation here = new GeoLocation("Cessna 172", 47.1, 8.1, 1400, 0, 0, 1, 0, 18, 1, true, 0, 1, 0);
            GeoLocation there = new GeoLocation("Cessna 172", 47.2, 8.2, 1400, 0, 0, 1, 0, 18, 1, true, 0, 1, 0);
            Assert.False(p.AddPositionToDataBase(null));
            Assert.True(p.AddPositionToDataBase(here));
            Assert.False(p.AddPositionToDataBase(here.clone()));     // same place again
            // A second place for the same aircraft turns the older entry into PERSIST and makes
            // the new one LIVE.
            Assert.True(p.AddPositionToDataBase(there));
            here.Title = "Piper Cub";
            Assert.True(p.AddPositionToDataBase(here));              // another aircraft keeps its own LIVE
            var types = p.database.positions.Select(x => x.title + "@" + x.latitude + ":" + x.type).ToArray();
            Assert.Equal(new[] { "Cessna 172@47.1:PERSIST", "Cessna 172@47.2:LIVE", "Piper Cub@47.1:LIVE" }, types);

            DateTime now = DateTime.Now;
            p.database.positions[0].timestamp = now.AddHours(-1);
            p.database.positions[1].timestamp = p.database.positions[2].timestamp = now;
            p.database.positions.Sort();                              // newest first, then by title
            // The hour-old Cessna sorts last, and the two current positions order by title, Cessna
            // before Piper.
            Assert.Equal(new[] { 47.2, 47.1, 47.1 }, p.database.positions.Select(x => x.latitude));
            Assert.Equal("Piper Cub", p.database.positions[1].title);

            MigrateAccount m = new MigrateAccount("/home/old");
            string docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // The old home prefix matches regardless of case and is replaced by the documents
            // folder.
            Assert.Equal(docs + "/WhereAreMyAircraft/x.FLT", TestEnv.Call(m, "Migrated", "/HOME/OLD/WhereAreMyAircraft/x.FLT"));
            // /home/older is not inside /home/old, so the path is left as it is.
            Assert.Equal("/home/older/x.FLT", TestEnv.Call(m, "Migrated", "/home/older/x.FLT"));
            // A null path gives null.
            Assert.Null(TestEnv.Call(m, "Migrated", new object[] { null }));
            m.Dispose();
        }
    }
}

/*
 * Exercises loading scenery objects as cargo into the user aircraft's payload stations and
 * unloading them again. Each test resets StandIn and writes a world with two object models and an
 * aircraft at 47.4564, 8.55, heading 0, with stations Pilot 170 lbs and Baggage 22 lbs. It places
 * objects at a bearing and distance from that point in a scene, then connects. The dialog offers
 * nearby objects in cargoToLoad and creates them in staticObjects. The tests drive the inventory
 * editor or call LoadPayloadItem and UnLoadPayloadItem directly, then check station weights in the
 * dialog and the simulator, positions.json and the scenes.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.FlightSimulator.SimConnect;
using Newtonsoft.Json;
using WhereAreMyAircraft.Database;
using Xunit;

namespace WhereAreMyAircraft.Tests
{
    public class CargoTests
    {
        const string World = "model Cargo Pallet\nmodel Fuel Drum\nuser\nTITLE = Cessna 172\nPLANE LATITUDE = 47.4564\nPLANE LONGITUDE = 8.55\nPLANE ALTITUDE = 1417\n" +
            "PLANE HEADING DEGREES TRUE = 0\nSIM ON GROUND = 1\nSIMULATION RATE = 1\nPAYLOAD STATION COUNT = 2\nPAYLOAD STATION NAME:1 = Pilot\n" +
            "PAYLOAD STATION WEIGHT:1 = 170\nPAYLOAD STATION NAME:2 = Baggage\nPAYLOAD STATION WEIGHT:2 = 22\n";

        /// <summary>
        /// Converts feet to nautical miles for GeoCalc, then stores the point as a new object in
        /// the given scene; the returned ObjectPosition carries the guid the dialog keys its
        /// dictionaries by.
        /// </summary>
        static ObjectPosition Place(Scene sc, string title, double bearing, double feet)
        {
            GeoLocation at = GeoCalc.FindPointAtDistanceFrom(new GeoLocation(47.4564, 8.55), bearing, feet / Definitions.NmInFeet);
            at.Title = title;
            return Definitions.Instance.AddSceneryToDataBase(sc.guid, at);
        }

        /// <summary>Connected; a Cargo Pallet 100 ft north of the user (scene "Yard") is created in the simulator.</summary>
        static MainDialog Connect(out ObjectPosition pallet)
        {
            StandIn.Reset();
            TestEnv.World(TestEnv.NewProfile(), World);
            pallet = Place(Definitions.Instance.AddSceneToDataBase("Yard"), "Cargo Pallet", 0, 100);
            MainDialog d = MainDialog.Instance;
            d.WindowState = FormWindowState.Minimized;
            TestEnv.Click(d, "buttonLoad_Click");
            string guid = pallet.guid;
            // Waits until the pallet is both offered as cargo and created in the simulator, and
            // both stations have been read with Baggage at 22 lbs, so every test starts from the
            // same state.
            Assert.True(TestEnv.Pump(() => d.cargoToLoad.ContainsKey(guid) && Static(d).ContainsKey(guid) && d.payloadStations.Count == 2
                && d.payloadStations[1].stationName == "Baggage" && d.payloadStations[1].currentStationWeight == 22));
            return d;
        }

        /// <summary>
        /// Reads the dialog's private staticObjects dictionary by reflection; it is keyed by
        /// scenery guid and holds each object's simulator id.
        /// </summary>
        internal static System.Collections.Generic.Dictionary<string, StaticObject> Static(MainDialog d) =>
            (System.Collections.Generic.Dictionary<string, StaticObject>)TestEnv.Get(d, "staticObjects");

        static InventoryEditor OpenCargo(MainDialog d)
        {
            TestEnv.Click(d, "ibCargo_Click");
            // Returns the editor field after the click, which stays null when the dialog does not
            // open the editor.
            return (InventoryEditor)TestEnv.Get(d, "myInventoryEditor");
        }

        /// <summary>
        /// Searches nested controls too and takes the first match; a missing name throws instead of
        /// returning null.
        /// </summary>
        static T Find<T>(Form f, string name) where T : Control => (T)f.Controls.Find(name, true)[0];

        /// <summary>
        /// Station 2 is Baggage; its weight is read from simulator object 1, where these tests read
        /// the user's station weights.
        /// </summary>
        static double Baggage() => StandIn.Object(1).Num("PAYLOAD STATION WEIGHT:2");

        [Fact]
        public void LoadPutsTheNearbyObjectIntoTheStation()
        {
            MainDialog d = Connect(out ObjectPosition pallet);
            InventoryEditor ed = OpenCargo(d);
            TreeView tv = Find<TreeView>(ed, "tvStations");
            Assert.Equal(new[] { "Pilot: 170 lbs", "Baggage: 22 lbs" }, tv.Nodes.Cast<TreeNode>().Select(n => n.Text));
            ListBox lb = Find<ListBox>(ed, "lbCargo");
            Assert.Equal("Cargo Pallet", lb.GetItemText(Assert.Single(lb.Items)));

            tv.SelectedNode = tv.Nodes[1];
            lb.SelectedIndex = 0;
            Find<NumericUpDown>(ed, "nudWeight").Value = 250;
            // Loading 250 lbs into Baggage removes the pallet from its scene and from the
            // simulator, so its guid leaves positions.json. It stores 250 as the weight for the
            // Cargo Pallet title and raises the station to 22 + 250 = 272 lbs.
            Find<Button>(ed, "buttonLoad").PerformClick();

            Assert.Equal("Cargo Pallet: 250 lbs", tv.Nodes[1].Nodes[0].Text);
            Assert.Empty(lb.Items);
            string json = File.ReadAllText(Path.Combine(Definitions.Instance.configPath, "positions.json"));
            Assert.DoesNotContain(pallet.guid, json);
            Assert.Equal(250, JsonConvert.DeserializeObject<PositionDatabase>(json).simoWeights["Cargo Pallet"]);
            Assert.True(TestEnv.Pump(() => StandIn.Objects().Count == 1, 3000));
            Assert.Equal(272, Baggage());
            ed.Close();
        }

        [Fact]
        public void UnloadPutsTheItemDownBesideTheAircraft()
        {
            MainDialog d = Connect(out ObjectPosition pallet);
            // Loads the pallet directly, so the test starts with an attached item and skips the
            // editor.
            d.LoadPayloadItem(d.payloadStations[1], pallet);
            InventoryEditor ed = OpenCargo(d);
            TreeView tv = Find<TreeView>(ed, "tvStations");
            tv.SelectedNode = tv.Nodes[1].Nodes[0];
            // The aircraft heads 0, so a direction of 90 also comes out as a true bearing of 90;
            // these checks cannot tell a direction relative to the aircraft from a true one.
            Find<NumericUpDown>(ed, "nudDirection").Value = 90;
            Find<NumericUpDown>(ed, "nudDistance").Value = 50;
            Find<Button>(ed, "buttonUnload").PerformClick();

            Assert.Equal("Baggage: 22 lbs", tv.Nodes[1].Text);
            Assert.Empty(tv.Nodes[1].Nodes);
            // The unloaded item goes into the Unloaded Objects scene at the chosen spot and is
            // created in the simulator again under its new guid, and Baggage falls back to its
            // default 22 lbs.
            ObjectPosition o = Assert.Single(Definitions.Instance.GetSceneByTitle("Unloaded Objects").scenery);
            Assert.Equal("Cargo Pallet", o.title);
            GeoLocation user = new GeoLocation(47.4564, 8.55);
            Assert.InRange(GeoCalc.distanceFeet(user, o.GetLoc()), 49, 51);
            Assert.InRange(GeoCalc.degreeBearing(user, o.GetLoc()), 89, 91);
            Assert.True(TestEnv.Pump(() => StandIn.Objects().Any(x => x.Title == "Cargo Pallet") && Static(d).ContainsKey(o.guid), 5000));
            Assert.Equal(22, Baggage());
            ed.Close();
        }

        [Fact]
        public void SavedPositionKeepsTheCargoAndItsFlightPutsItBack()
        {
            MainDialog d = Connect(out ObjectPosition pallet);
            d.LoadPayloadItem(d.payloadStations[1], pallet);
            TestEnv.Click(d, "buttonSave_Click");
            string file = Path.Combine(Definitions.Instance.configPath, "positions.json");
            AircraftPosition saved = JsonConvert.DeserializeObject<PositionDatabase>(File.ReadAllText(file)).positions.Single();
            InventoryItem item = Assert.Single(saved.inventory);
            // The saved inventory keeps the title, the zero-based station index (1 is Baggage) and
            // the guid the pallet had in its scene.
            Assert.Equal(("Cargo Pallet", 1u, pallet.guid), (item.simObjectTitle, item.payloadStationIndex, item.guid));

            var before = d.payloadStations;
            TestEnv.Click(d, "buttonFlyThis_Click");
            // Flying the saved position builds a new station list, so the reference compare waits
            // for the replacement before checking that the item is back in Baggage and Pilot is
            // empty.
            Assert.True(TestEnv.Pump(() => d.payloadStations != before && d.payloadStations.Count == 2 && d.payloadStations[1].attachedItems.Count == 1));
            Assert.Equal("Cargo Pallet", d.payloadStations[1].attachedItems[0].simObjectTitle);
            Assert.Empty(d.payloadStations[0].attachedItems);
        }

        [Fact]
        public void ChosenObjectJumpsUntilTheWindowCloses()
        {
            MainDialog d = Connect(out ObjectPosition pallet);
            // The pallet's altitude as created is the baseline for the jump checks.
            uint id = Static(d)[pallet.guid].objectId;
            double ground = StandIn.Object(id).Altitude;
            InventoryEditor ed = OpenCargo(d);
            // Selecting the cargo entry starts the jumping: the altitude rises above the baseline,
            // and after the test lifts it to 5 above, it comes back below 4.8, written through
            // SetDataOnSimObject.
            Find<ListBox>(ed, "lbCargo").SelectedIndex = 0;
            Assert.True(TestEnv.Pump(() => StandIn.Object(id).Altitude > ground + 0.5, 3000));
            StandIn.Run("set " + id + " PLANE ALTITUDE = " + (ground + 5));
            Assert.True(TestEnv.Pump(() => StandIn.Object(id).Altitude < ground + 4.8, 3000));
            Assert.Contains(StandIn.Log, l => l.Contains("SetDataOnSimObject OBJECT_ALT_DATA " + id));

            ed.Close();
            // Closing the editor stops the altitude request with NEVER, removes the object and
            // creates it again at its stored place, and jumpingObjectId returns to 0.
            Assert.Contains(StandIn.Log, l => l.Contains("RequestDataOnSimObject JUMP_TIMER_LOOP OBJECT_ALT_DATA " + id + " NEVER"));
            // the model is put back at its place: removed and created anew
            Assert.True(TestEnv.Pump(() => StandIn.Object(id) == null && Static(d).ContainsKey(pallet.guid), 3000));
            Assert.Equal(0u, TestEnv.Get(d, "jumpingObjectId"));
        }

        [Fact]
        public void CargoWithoutAPositionDoesNotOpen()
        {
            StandIn.Reset();
            TestEnv.World(TestEnv.NewProfile(), World);
            MainDialog d = MainDialog.Instance;
            d.WindowState = FormWindowState.Minimized;
            TestEnv.Click(d, "buttonLoad_Click");
            // connected, but no position received yet
            Assert.NotNull(TestEnv.Get(d, "simconnect"));
            // A null editor means the click did not create the window at all.
            Assert.Null(OpenCargo(d));
        }

        [Fact]
        public void RangeWeightsAndReset()
        {
            StandIn.Reset();
            TestEnv.World(TestEnv.NewProfile(), World);
            Scene yard = Definitions.Instance.AddSceneToDataBase("Yard");
            // The pallet is 190 ft south and the drum 210 ft east, one on each side of the 200 ft
            // limit.
            ObjectPosition near = Place(yard, "Cargo Pallet", 180, 190), far = Place(yard, "Fuel Drum", 90, 210);
            MainDialog d = MainDialog.Instance;
            d.WindowState = FormWindowState.Minimized;
            TestEnv.Click(d, "buttonLoad_Click");
            Assert.True(TestEnv.Pump(() => Static(d).Count == 2 && d.payloadStations.Count == 2 && d.payloadStations[1].defaultStationWeight == 22));
            // only objects within 200 ft are cargo
            Assert.Equal(new[] { near.guid }, d.cargoToLoad.Keys);

            // station weights: default plus the items loaded, their weight kept per title
            Definitions.Instance.AddSimoWeight("Fuel Drum", 400);
            // LoadPayloadItem does not check the range, so the far drum can be loaded too.
            d.LoadPayloadItem(d.payloadStations[0], near);
            d.LoadPayloadItem(d.payloadStations[0], far);
            PayloadStation pilot = d.payloadStations[0];
            // 670 = 170 Pilot default + 400 for the drum + 100 for the pallet, whose weight was
            // never set in this profile.
            Assert.Equal((670.0, 170.0, 2), (pilot.currentStationWeight, pilot.defaultStationWeight, pilot.attachedItems.Count));
            d.UnLoadPayloadItem(pilot, pilot.attachedItems[1], 180, 30);
            // Unloading the drum leaves 670 - 400 = 270, which is also written to the simulator's
            // first station.
            Assert.Equal(270, pilot.currentStationWeight);
            Assert.True(TestEnv.Pump(() => StandIn.Object(1).Num("PAYLOAD STATION WEIGHT:1") == 270, 2000));
            // the next one unloaded joins the scene that has an object within 10 nm
            d.UnLoadPayloadItem(pilot, pilot.attachedItems[0], 0, 30);
            Scene unloaded = Definitions.Instance.GetSceneByTitle("Unloaded Objects");
            Assert.Equal(new[] { "Fuel Drum", "Cargo Pallet" }, unloaded.scenery.Select(o => o.title));
            // Two scenes: Yard plus the Unloaded Objects scene that both unloaded items share.
            Assert.Equal(2, Definitions.Instance.database.scenes.Count);

            // disconnecting sets the simulator's stations back to their default weights
            d.LoadPayloadItem(d.payloadStations[1], unloaded.scenery[1]);
            // 122 = 22 Baggage default + 100 for the pallet.
            Assert.Equal(122, Baggage());
            TestEnv.Call(d, "closeConnection");
            Assert.Equal(22, Baggage());
        }
    }
}

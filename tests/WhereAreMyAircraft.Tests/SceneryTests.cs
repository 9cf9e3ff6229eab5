using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.FlightSimulator.SimConnect;
using Newtonsoft.Json;
using WhereAreMyAircraft.Database;
using Xunit;

namespace WhereAreMyAircraft.Tests
{
    /// <summary>
    /// Parked aircraft, scenery objects and AI traffic near the user (issue 5), against the stand-in.
    /// The user stands at 47.4564 N 8.55 E, half wingspan 18 ft.
    /// </summary>
    public class SceneryTests
    {
        /// <summary>
        /// Example: 25 * Ft is about 0.0000685 degrees, so 47.46 - 25 * Ft lies 25 ft south of
        /// 47.46.
        /// </summary>
        const double Ft = 1 / 364800.0; // degrees of latitude per foot

        static MainDialog Start(string dir, string extra = "", string heading = "0")
        {
            StandIn.Reset();
            TestEnv.World(dir, "sim KittyHawk\nbuild 11\nmodel Piper Cub\nmodel Cessna 152\nmodel Fuel Drum\n" + extra +
                "\nuser\nTITLE = Cessna 172\nPLANE LATITUDE = 47.4564\nPLANE LONGITUDE = 8.55\nPLANE ALTITUDE = 1417\nPLANE HEADING DEGREES TRUE = " + heading +
                "\nSIM ON GROUND = 1\nSIMULATION RATE = 1\nWING SPAN = 36\n");
            MainDialog d = MainDialog.Instance;
            d.WindowState = FormWindowState.Minimized;
            TestEnv.Click(d, "buttonLoad_Click");
            return d;
        }

        /// <summary>
        /// The longitude matches the user's 8.55, so the distance depends on latitude alone. Each
        /// 0.001 degrees is 0.06 nm, about 365 ft.
        /// </summary>
        static AircraftPosition Pos(string title, double lat, string aiModel = null)
        {
            AircraftPosition p = new AircraftPosition { guid = Guid.NewGuid().ToString(), title = title, aiModel = aiModel, latitude = lat, longitude = 8.55, altitude = 1417, onGround = 1, wingspan = 18 };
            Definitions.Instance.database.positions.Add(p);
            return p;
        }

        /// <summary>
        /// Placed on the user's longitude like Pos. The new object goes into the given scene, and
        /// that scene must already be in the database for the dialog to see it.
        /// </summary>
        static ObjectPosition Obj(Scene s, string title, double lat, bool atGate = false, bool freeze = false)
        {
            ObjectPosition o = new ObjectPosition { guid = Guid.NewGuid().ToString(), title = title, latitude = lat, longitude = 8.55, altitude = 1417, atGate = atGate, freeze = freeze };
            s.scenery.Add(o);
            return o;
        }

        static Scene NewScene(string title, bool active, bool randomized = false)
        {
            Scene s = new Scene { guid = Guid.NewGuid().ToString(), title = title, active = active, randomized = randomized };
            Definitions.Instance.database.scenes.Add(s);
            return s;
        }

        /// <summary>
        /// Reads a private field of the dialog by name through TestEnv.Get, so a renamed field
        /// breaks these tests at run time, not at compile time.
        /// </summary>
        static List<T> L<T>(MainDialog d, string name) => (List<T>)TestEnv.Get(d, name);
        static Dictionary<string, StaticObject> Objects(MainDialog d) => (Dictionary<string, StaticObject>)TestEnv.Get(d, "staticObjects");
        static string Log => string.Join("\n", StandIn.Log);
        static SimObject Sim(uint id) => StandIn.Object(id);

        [Fact]
        public void ParkedAircraftAppearWithin10NmAndGoWhenTheUserFliesAway()
        {
            string dir = TestEnv.NewProfile();
            // Distances from the user at 47.4564: 0.0036 degrees is about 0.2 nm, 0.0436 is about
            // 2.6 nm, and 0.8436 is about 50.6 nm, which is beyond the 10 nm range.
            Pos("Piper Cub", 47.46);
            Pos("My Cub", 47.50, "Cessna 152");
            Pos("Piper Cub", 48.30);
            MainDialog d = Start(dir);
            List<StaticAircraft> parked = L<StaticAircraft>(d, "staticAircraft");

            Assert.True(TestEnv.Pump(() => parked.Count == 2), Log);
            // Both creations use the tail "MyAc". The second uses the position's aiModel "Cessna
            // 152" instead of its title "My Cub".
            Assert.Contains("AICreateNonATCAircraft \"Piper Cub\" \"MyAc\" {Latitude=47.46,", Log);
            Assert.Contains("AICreateNonATCAircraft \"Cessna 152\" \"MyAc\" {Latitude=47.5,", Log);
            Assert.DoesNotContain("Latitude=48.3", Log);
            foreach (StaticAircraft a in parked) Assert.Equal(a.location.Latitude, Sim(a.objectId).Latitude);

            StandIn.Run("set PLANE LATITUDE = 47.0");
            Assert.True(TestEnv.Pump(() => parked.Count == 0 && StandIn.Objects().Count == 1), Log);
        }

        [Fact]
        public void UnknownModelIsRetriedOnceWithTheDefaultReplacementThenGivenUp()
        {
            string dir = TestEnv.NewProfile();
            AircraftPosition p = Pos("Unknown Jet", 47.46);
            MainDialog d = Start(dir);
            List<string> failed = L<string>(d, "failedObjects");

            Assert.True(TestEnv.Pump(() => failed.Contains(p.guid)), Log);
            // A 1.5 s wait with no exit condition, so that any late second retry would still show
            // up in the counts below.
            TestEnv.Pump(() => false, 1500);
            // Exactly one attempt with the saved title and one with the replacement model and tail
            // "ERR", and the queue is left empty afterwards.
            Assert.Equal(1, StandIn.Log.Count(l => l.Contains("AICreateNonATCAircraft \"Unknown Jet\"")));
            Assert.Equal(1, StandIn.Log.Count(l => l.Contains("AICreateNonATCAircraft \"Generic Airliner\" \"ERR\"")));
            Assert.Empty(L<StaticAircraft>(d, "createAiFIFO"));
        }

        [Fact]
        public void DoorsOpenWhenTaxiingUpFacingAParkedAircraftAndCloseWhenLeaving()
        {
            string dir = TestEnv.NewProfile();
            Pos("Piper Cub", 47.46);
            // The aircraft lies due north, at bearing 0. With the user's heading of 350 the angle
            // between them is 10 degrees, counted across north rather than as 350.
            MainDialog d = Start(dir, "", "350"); // facing 10 degrees left of the aircraft, across north
            List<StaticAircraft> parked = L<StaticAircraft>(d, "staticAircraft");
            Button enter = (Button)TestEnv.Get(d, "buttonEnter");
            Assert.True(TestEnv.Pump(() => parked.Count == 1), Log);
            uint id = parked[0].objectId;
            // At the start the user is about 0.0036 degrees, roughly 1300 ft, away, so Enter is
            // off.
            Assert.False(enter.Enabled);

            StandIn.Run("set PLANE LATITUDE = " + (47.46 - 25 * Ft).ToString(System.Globalization.CultureInfo.InvariantCulture));
            // At 25 ft, with half wingspans of 18 ft each, exits 0 and 3 are opened to 100, and
            // the aircraft becomes the one Load would enter.
            Assert.True(TestEnv.Pump(() => enter.Enabled && Sim(id).Num("EXIT OPEN:0") == 100 && Sim(id).Num("EXIT OPEN:3") == 100), Log);
            Assert.Same(parked[0], TestEnv.Get(d, "posToLoad"));

            StandIn.Run("set PLANE LATITUDE = 47.4564");
            Assert.True(TestEnv.Pump(() => !enter.Enabled && Sim(id).Num("EXIT OPEN:0") == 0), Log);
        }

        [Fact]
        public void ActiveScenesAppearAndGateObjectsTakeAFreeGate()
        {
            string dir = TestEnv.NewProfile();
            // Only the active scene should appear. Its drum at 48.3 is out of range, which leaves
            // three of the five objects to create.
            Scene apron = NewScene("LSZH apron", true, true);
            ObjectPosition frozen = Obj(apron, "Fuel Drum", 47.457, freeze: true);
            Obj(apron, "Piper Cub", 47.458);
            ObjectPosition atGate = Obj(apron, "Fuel Drum", 47.459, atGate: true);
            Obj(apron, "Fuel Drum", 48.3);
            Obj(NewScene("Off", false), "Fuel Drum", 47.457);
            GateInfoDbHandler gates = Definitions.Instance.gateinfo;
            // Gate headings are in radians: Math.PI / 2 is expected back as 90 degrees on the
            // object placed there.
            gates.AddGate(new GateInformation { guid = "G1", airport = "LSZH", name = "A1", latitude = 47.451, longitude = 8.561, heading = Math.PI });
            gates.AddGate(new GateInformation { guid = "G2", airport = "LSZH", name = "A2", latitude = 47.452, longitude = 8.562, heading = Math.PI / 2 });
            // G1 is taken, so the atGate object must go to G2.
            gates.GetGatesForAirport("LSZH").Find(g => g.guid == "G1").occupied = true;
            MainDialog d = Start(dir);
            Dictionary<string, StaticObject> objects = Objects(d);

            Assert.True(TestEnv.Pump(() => objects.Count == 3 && L<StaticObject>(d, "createObjectsFIFO").Count == 0), Log);
            // The extra 1.2 s lets any repeated creation happen, so that the count of exactly 3
            // creations also shows that nothing was duplicated.
            TestEnv.Pump(() => false, 1200);
            Assert.Equal(3, objects.Count);
            Assert.Equal(3, StandIn.Log.Count(l => l.Contains("<- AICreateSimulatedObject")));
            SimObject gated = Sim(objects[atGate.guid].objectId);
            // The gated drum is moved from its saved 47.459 onto G2's position and heading.
            Assert.Equal(new[] { 47.452, 8.562, 90 }, new[] { gated.Latitude, gated.Longitude, gated.Num("PLANE HEADING DEGREES TRUE") });
            Assert.True(gates.GetGatesForAirport("LSZH").All(g => g.occupied));
            // A frozen object gets its lat/lon freeze variable set to 1, and its data is requested
            // by object id.
            Assert.Equal(1, Sim(objects[frozen.guid].objectId).Num("IS LATITUDE LONGITUDE FREEZE ON"));
            Assert.Contains("RequestDataOnSimObject GET_OBJECT_DATA OBJECT_DATA_STRUCT " + objects[frozen.guid].objectId, Log);
        }

        [Fact]
        public void AnAiOnTopOfAParkedAircraftIsSentAwayWithTplPln()
        {
            string dir = TestEnv.NewProfile();
            Pos("Piper Cub", 47.46);
            // The AI Airbus is 0.00001 degrees, about 3.6 ft, north of the parked Cub, and taxiing
            // with a 100 ft span, so the two overlap.
            MainDialog d = Start(dir, "aircraft 50\nTITLE = Airbus\nPLANE LATITUDE = 47.46001\nPLANE LONGITUDE = 8.55\nWING SPAN = 100\nAI TRAFFIC STATE = taxi\n");
            string tpl = Path.Combine(Definitions.Instance.configPath, "TPL.pln");

            Assert.True(TestEnv.Pump(() => Sim(50).Plan == tpl), Log);
            // It is expected to be moved to 0, -90 and given the two-waypoint TPL.pln from the
            // config folder.
            Assert.Equal(new[] { 0.0, -90 }, new[] { Sim(50).Latitude, Sim(50).Longitude });
            Assert.Equal(2, new FlightPlan(tpl).waypoints.Count);
            // No other object, including the parked Cub, is given a plan.
            Assert.Null(StandIn.Objects().Find(o => o.Plan != null && o.Id != 50));
        }

        [Fact]
        public void ALockedObjectMovesWithTheUserAndItsNewPlaceIsSaved()
        {
            string dir = TestEnv.NewProfile();
            ObjectPosition drum = Obj(NewScene("Cargo", true), "Fuel Drum", 47.457);
            MainDialog d = Start(dir);
            Dictionary<string, StaticObject> objects = Objects(d);
            Assert.True(TestEnv.Pump(() => objects.ContainsKey(drum.guid)), Log);

            // The drum starts 0.0006 degrees, about 219 ft, north of the user.
            d.SetLockedObject(drum.guid, false);
            StandIn.Run("set PLANE LATITUDE = 47.47");
            // After the user moves to 47.47 the drum sits 20 ft north of the new position, not at
            // its former 219 ft offset.
            Assert.True(TestEnv.Pump(() => Math.Abs(Sim(objects[drum.guid].objectId).Latitude - (47.47 + 20 * Ft)) < 1e-6), Log);
            d.ReleaseLockedObject();

            // Releasing the lock writes positions.json. The only scene holds only the drum, so
            // scenery[0] is that drum.
            PositionDatabase saved = JsonConvert.DeserializeObject<PositionDatabase>(File.ReadAllText(Path.Combine(Definitions.Instance.configPath, "positions.json")));
            Assert.Equal(47.47 + 20 * Ft, saved.scenes[0].scenery[0].latitude, 6);
            Assert.Null(TestEnv.Get(d, "lockedObject"));
        }

        [Fact]
        public void ATransferNearItsDepartureIsCreatedWithItsPlan()
        {
            string dir = TestEnv.NewProfile();
            MainDialog d = Start(dir);
            Assert.True(TestEnv.Pump(() => TestEnv.Get(d, "userPosition") != null), Log);
            AiFlightPlan plan = new AiFlightPlan(Path.Combine(dir, "transfer.pln")) { guid = "P1", aiModel = "Piper Cub", depIcao = "LSZH", dplat = 47.4564, dplon = 8.55, arrIcao = "LSGG", aplat = 46.2381, aplon = 6.1089 };

            d.CreateAiWithFlightplan(plan);
            List<AiInTransfer> transfers = L<AiInTransfer>(d, "aiTransList");
            Assert.True(TestEnv.Pump(() => transfers.Count == 1 && transfers[0].objectId != Definitions.createId), Log);
            SimObject ai = Sim(transfers[0].objectId);
            // The latitude is rounded to 4 places, so small offsets at the departure point don't
            // fail the check.
            Assert.Equal(new object[] { "Piper Cub", plan.flightPlanFile, 47.4564 }, new object[] { ai.Title, ai.Plan, Math.Round(ai.Latitude, 4) });
            Assert.True(d.IsAiInTransit("P1"));
            // The plan file on disk carries the arrival, so reading it again gives LSGG.
            Assert.Equal("LSGG", new AiFlightPlan(plan.flightPlanFile).arrIcao);
        }

        [Fact]
        public void CreateRequestSlotsAreReusedAndRunOut()
        {
            TestEnv.NewProfile();
            MainDialog d = MainDialog.Instance;
            List<StaticAircraft> fifo = L<StaticAircraft>(d, "createAiFIFO");
            GeoLocation here = new GeoLocation(47, 8);
            // Offsets 0 to 999 fill every slot, so no free offset remains and the lookup returns
            // -1.
            for (int i = 0; i < 1000; i++)
                fifo.Add(new StaticAircraft("A" + i, "t", null, here, false) { baseCreateRequest = MainDialog.DATA_REQUESTS.REQUEST_AI_BASE, createRequestOffset = i });
            Assert.Equal(-1, d.GetFreeCreateRequestOffset());
            // Removing index 7 frees offset 7, and the lookup returns that gap. Object requests
            // keep their own slots, and no scene objects are queued, so the object lookup gives 0.
            fifo.RemoveAt(7);
            Assert.Equal(7, d.GetFreeCreateRequestOffset());
            Assert.Equal(0, d.GetFreeObjectCreateRequestOffset());
        }

        [Fact]
        public void DistanceAndBearingMaths()
        {
            GeoLocation a = new GeoLocation(47, 8), north = new GeoLocation(48, 8);
            // One degree north at latitude 47 is about 60.04 nm. The precision argument rounds
            // both values to one decimal place before comparing.
            Assert.Equal(60.04, GeoCalc.distanceFeet(a, north) / Definitions.NmInFeet, 1);
            Assert.Equal(0, GeoCalc.degreeBearing(a, north), 6);
            Assert.Equal(90, GeoCalc.degreeBearing(new GeoLocation(0, 8), new GeoLocation(0, 9)), 6);
            // Angles are signed and measured across north: from 350 to 10 is +20, and the reverse
            // is -20.
            Assert.Equal(20, GeoCalc.GetAngleBetween(350, 10));
            Assert.Equal(-20, GeoCalc.GetAngleBetween(10, 350));
            Assert.Equal(270, GeoCalc.Normalize(-90));
            GeoLocation p = GeoCalc.FindPointAtDistanceFrom(a, 135, 10);
            // With three arguments the distance is in nautical miles: 10 comes back as 10 nm along
            // bearing 135.
            Assert.Equal(10, GeoCalc.distanceFeet(a, p) / Definitions.NmInFeet, 6);
            Assert.Equal(135, GeoCalc.degreeBearing(a, p), 1);
            GeoLocation q = GeoCalc.FindPointAtDistanceFrom(a, 270, 500, 0);
            // With a fourth argument of 0, the distance 500 comes back as 500 feet, and bearing
            // 270 puts the point west of 8.
            Assert.Equal(500, GeoCalc.distanceFeet(a, q), 3);
            Assert.Equal(-1, Math.Sign(q.Longitude - 8));
        }
    }
}

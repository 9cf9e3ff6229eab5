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
            Assert.Equal(Path.Combine(Definitions.Instance.wamaDocumentsPath, "POSFLIGHT_" + pos.guid + ".FLT"), pos.flightFile);
            Assert.True(TestEnv.Pump(() => ((System.Collections.IList)TestEnv.Get(d, "SavedFlightsFIFO")).Count == 0, 5000));
            string flight = File.ReadAllText(pos.flightFile, System.Text.Encoding.GetEncoding("ISO-8859-1"));
            Assert.Contains("FirstFlightState=PREFLIGHT_PUSHBACK", flight);
            Assert.Contains("[ATC_AgentManager]", flight);
            Assert.Contains("UseLiveWeather=True", flight);
            ComboBox combo = (ComboBox)TestEnv.Get(d, "comboBoxPlaneModels");
            Assert.Equal(pos.guid, ((ComboItem)Assert.Single(combo.Items)).guid);
            Assert.Contains(StandIn.Log, l => l.Contains("Position saved"));

            StandIn.Run("set VELOCITY BODY Z = 20");
            Assert.True(TestEnv.Pump(() => !d.SavePossible, 3000));
        }

        [Fact]
        public void AutosaveOnParkingBrakeSavesOnce()
        {
            MainDialog d = Start("BRAKE PARKING INDICATOR = 0\n@1.5 set BRAKE PARKING INDICATOR = 1\n", true);
            Assert.True(TestEnv.Pump(() => Definitions.Instance.database.positions.Count == 1, 5000), string.Join("\n", StandIn.Log));
            TestEnv.Pump(() => false, 1500);
            Assert.Equal("Cessna 172", Assert.Single(Saved().positions).title);
        }

        [Fact]
        public void TriggerFromSimulatorSaves()
        {
            MainDialog d = Start("@1.5 simevent TOGGLE_WATER_BALLAST_VALVE\n");
            Assert.True(TestEnv.Pump(() => Definitions.Instance.database.positions.Count == 1, 5000), string.Join("\n", StandIn.Log));
            Assert.Single(Saved().positions);
        }

        [Fact]
        public void DefaultVehicleIsStoredAndLeaveFollowsIt()
        {
            MainDialog d = Start("@1 simevent TOW_PLANE_RELEASE\n@2 set TITLE = Piper Cub\n");
            Button leave = (Button)TestEnv.Get(d, "bLeave");
            Assert.True(TestEnv.Pump(() => Definitions.Instance.database.defaultVehicle != null, 5000), string.Join("\n", StandIn.Log));
            AircraftPosition def = Saved().defaultVehicle;
            Assert.Equal("Cessna 172", def.title);
            Assert.EndsWith("POSFLIGHT_DEFAULT.FLT", def.flightFile);
            Assert.True(Definitions.Instance.IsDefaultVehicle("Cessna 172"));
            Assert.False(leave.Enabled);
            Assert.True(TestEnv.Pump(() => leave.Enabled, 3000));
        }
    }
}
/*
 * Drives MainDialog's SimConnect connection against StandIn and checks the dialog's state and
 * StandIn's call log. Log lines starting "<-" are calls the program makes, and lines starting "->"
 * are messages it receives, so counting them shows how often each request and callback happened.
 * Each test starts from a fresh profile and a user world with a sim name and build, optionally
 * followed by a timed script such as "@1 quit". It waits until the user data loop has delivered
 * data at least once.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.FlightSimulator.SimConnect;
using Xunit;

namespace WhereAreMyAircraft.Tests
{
    /// <summary>
    /// The connection with the simulator stand-in: connect, follow Sim/View/Pause, quit, crash.
    /// </summary>
    public class ConnectionTests
    {
        const string User = "sim KittyHawk Flight Simulator\nbuild 11\nuser\nTITLE = Piper Cub\nPLANE LATITUDE = 47.4564\n" +
            "PLANE LONGITUDE = 8.55\nPLANE ALTITUDE = 1417\nSIM ON GROUND = 1\nSIMULATION RATE = 1\nLOCAL YEAR = 2024\n" +
            "LOCAL DAY OF YEAR = 172\nLOCAL TIME = 43200\nZULU YEAR = 2024\nZULU DAY OF YEAR = 172\nZULU TIME = 36000\n";

        /// <summary>
        /// Matches the text anywhere in a line, so a short prefix also counts longer entries.
        /// </summary>
        static int Count(string text) => StandIn.Log.Count(l => l.Contains(text));

        /// <summary>A fresh profile and world, the dialog connected until the user data loop runs.</summary>
        static MainDialog Connect(string script = "")
        {
            string dir = TestEnv.NewProfile();
            StandIn.Reset();
            TestEnv.World(dir, User + script);
            MainDialog d = MainDialog.Instance;
            d.WindowState = FormWindowState.Minimized;
            TestEnv.Click(d, "buttonLoad_Click");
            Assert.True(TestEnv.Pump(() => Count("-> OnRecvSimobjectData USER_DATA_LOOP") > 0));
            return d;
        }

        static bool Enabled(MainDialog d, string control) => ((Control)TestEnv.Get(d, control)).Enabled;

        [Fact]
        public void ConnectFollowsTheSimulatorUntilTheUserDataLoopRuns()
        {
            MainDialog d = Connect();
            Assert.True(TestEnv.Pump(() => Count("-> OnRecvSimobjectData USER_DATA_LOOP") >= 2, 3000));

            Assert.NotNull(TestEnv.Get(d, "simconnect"));
            Assert.Contains(StandIn.Log, l => l.StartsWith("<- SubscribeToSystemEvent SIM \"Sim\""));
            Assert.Contains(StandIn.Log, l => l.StartsWith("<- RegisterDataDefineStruct<acPositionStruct> AC_POSITIONSTRUCT"));
            Assert.Contains(StandIn.Log, l => l.StartsWith("-> OnRecvEvent SIM") && l.Contains("dwData=1"));
            Assert.Contains(StandIn.Log, l => l.StartsWith("-> OnRecvEvent VIEW"));
            Assert.Equal(1, Count("-> OnRecvSimobjectData INITIALIZE_LOOP"));
            Assert.True((bool)TestEnv.Get(d, "SimulationRunning"));
            Assert.True((bool)TestEnv.Get(d, "ViewReady"));
            // The simulator type and the documents folder follow from the sim name and build in
            // the world header.
            Assert.Equal("FSX", TestEnv.Get(d, "actualSim").ToString());
            Assert.EndsWith("Flight Simulator X Files", Definitions.Instance.simDocumentsPath);
            Assert.False(Enabled(d, "buttonLoad"));
            foreach (string c in new[] { "buttonSave", "buttonWarp", "ibDestinations", "ibCargo" })
                Assert.True(Enabled(d, c), c);

            // SimStop, then Sim at rate 2: the user data loop stops, INITIALIZE_LOOP brings the
            // rate down to 1 and hands over to the user data loop again
            StandIn.Run("event SimStop");
            Assert.True(TestEnv.Pump(() => !(bool)TestEnv.Get(d, "SimulationRunning")));
            StandIn.Run("set SIMULATION RATE = 2");
            StandIn.Run("event Sim 1");
            // SECOND was requested once at connect and once after the restart. INITIALIZE_LOOP ran
            // once at connect and twice after the restart: first it saw rate 2 and sent one MINUS,
            // then it saw rate 1 and handed over.
            Assert.True(TestEnv.Pump(() => Count("<- RequestDataOnSimObject USER_DATA_LOOP AC_POSITIONSTRUCT 0 SECOND") == 2, 4000));
            Assert.Equal(2, Count("<- RequestDataOnSimObject USER_DATA_LOOP AC_POSITIONSTRUCT 0 NEVER"));
            Assert.Equal(3, Count("-> OnRecvSimobjectData INITIALIZE_LOOP"));
            Assert.Equal(1, Count("<- TransmitClientEvent 0 MINUS"));
            Assert.Equal(1, StandIn.Object(0).Num("SIMULATION RATE"));
            Assert.True((bool)TestEnv.Get(d, "SimulationRunning"));
        }

        [Fact]
        public void PauseStopsAndResumesTheDataHandling()
        {
            MainDialog d = Connect();
            // The test keeps the GeoLocation read here, so it passes only while the dialog updates
            // this same object rather than replacing it.
            GeoLocation user = (GeoLocation)TestEnv.Get(d, "userPosition");
            StandIn.Run("event Pause 1");
            Assert.True(TestEnv.Pump(() => d.SimPaused));
            StandIn.Run("set PLANE LATITUDE = 47.5");
            int seen = Count("-> OnRecvSimobjectData USER_DATA_LOOP");
            // Data keeps arriving during the pause, but the position is not taken over, so the
            // latitude stays 47.4564.
            Assert.True(TestEnv.Pump(() => Count("-> OnRecvSimobjectData USER_DATA_LOOP") > seen, 3000));
            Assert.Equal(47.4564, user.Latitude, 4);

            StandIn.Run("event Pause 0");
            Assert.True(TestEnv.Pump(() => user.Latitude > 47.49, 3000));
            Assert.False(d.SimPaused);
        }

        [Fact]
        public void QuitDisconnectsAndWithAutostartStartsTheShutdownCountdown()
        {
            // The script quits the simulator after 1 s, which leaves time to turn on Autostart
            // first.
            MainDialog d = Connect("@1 quit\n");
            Definitions.Instance.Autostart = true;
            Assert.True(TestEnv.Pump(() => TestEnv.Get(d, "simconnect") == null, 3000));
            Timer shutdown = (Timer)TestEnv.Get(d, "shutdownTimer");
            Assert.True(shutdown.Enabled);
            // Stopped right away so the countdown does not keep running into later tests.
            shutdown.Stop();
            Assert.Equal(0, TestEnv.Get(d, "shutdownTimeout"));
            Assert.True(Enabled(d, "buttonLoad"));
            Assert.False(Enabled(d, "buttonSave"));
            Assert.False(Enabled(d, "ibDestinations"));

            // the simulator is gone: a new attempt fails and keeps retrying
            TestEnv.Click(d, "buttonLoad_Click");
            Assert.Null(TestEnv.Get(d, "simconnect"));
            Assert.True(((Timer)TestEnv.Get(d, "connectionTimer")).Enabled);
        }

        [Fact]
        public void CrashSavesTheFlightAndDisconnects()
        {
            // The aircraft leaves the ground at 0.5 s and crashes at 2 s. The crash is logged as
            // one flight with the world's aircraft title, the connection is disposed and no log
            // file is written.
            MainDialog d = Connect("@0.5 set SIM ON GROUND = 0\n@2 event Crashed\n");
            Assert.True(TestEnv.Pump(() => TestEnv.Get(d, "simconnect") == null, 4000));
            Assert.Equal("Piper Cub", Assert.Single(Definitions.Instance.logBook.GetEntries()).aircraft);
            Assert.True(Enabled(d, "buttonLoad"));
            Assert.False(Enabled(d, "buttonSave"));
            Assert.Contains(StandIn.Log, l => l.StartsWith("<- Dispose"));
            Assert.False(File.Exists(Path.Combine(Definitions.Instance.configPath, "WhereAreMyAircraft.log")));

            // the crash the window fakes after a failed dispatch: a null sender, only the id set
            TestEnv.Click(d, "buttonLoad_Click");
            Assert.NotNull(TestEnv.Get(d, "simconnect"));
            // EVENTS is a private nested enum, so its CRASHED value is looked up by name and
            // passed through reflection.
            TestEnv.Call(d, "FakeEvent", System.Enum.Parse(typeof(MainDialog).GetNestedType("EVENTS", TestEnv.All), "CRASHED"));
            Assert.Null(TestEnv.Get(d, "simconnect"));
        }
    }
}

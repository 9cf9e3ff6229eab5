/*
 * Checks startup and shutdown of the main dialog against files in a fresh profile. One test writes
 * positions.json, drops the Definitions singleton so that it is read again from disk, and checks
 * the window's list. Another checks that ShutDown writes settings and positions that a new
 * Definitions reads back. The last checks that Load without a simulator leaves the dialog
 * unconnected and retrying.
 */
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json;
using WhereAreMyAircraft.Database;
using Xunit;

namespace WhereAreMyAircraft.Tests
{
    public class StartupTests
    {
        [Fact]
        public void StartShowsTheWindowWithTheSavedPositions()
        {
            TestEnv.NewProfile();
            string config = Definitions.Instance.configPath;
            PositionDatabase db = Definitions.Instance.database;
            AircraftPosition pos = new AircraftPosition { guid = "A1", title = "Piper Cub", latitude = 47, longitude = 8 };
            db.positions.Add(pos);
            File.WriteAllText(Path.Combine(config, "positions.json"), JsonConvert.SerializeObject(db));
            // Clearing the singleton makes the next access read settings and positions.json from
            // the profile, instead of reusing the in-memory database.
            typeof(Definitions).GetField("instance", TestEnv.All).SetValue(null, null);

            MainDialog d = MainDialog.Instance;
            Assert.Contains("DEMO", ((Label)TestEnv.Get(d, "lblTop")).Text);
            ComboBox combo = (ComboBox)TestEnv.Get(d, "comboBoxPlaneModels");
            // The single saved position is listed by its DisplayStr. Load is enabled and Save is
            // not.
            Assert.Single(combo.Items);
            Assert.Equal(pos.DisplayStr, combo.Items[0].ToString());
            Assert.True(((Button)TestEnv.Get(d, "buttonLoad")).Enabled);
            Assert.False(((Button)TestEnv.Get(d, "buttonSave")).Enabled);
        }

        [Fact]
        public void ShutDownPersistsSettingsAndPositions()
        {
            TestEnv.NewProfile();
            MainDialog d = MainDialog.Instance;
            Definitions.Instance.MinDuration = 7.5;
            Definitions.Instance.database.positions.Add(new AircraftPosition { guid = "B2", title = "Fuel Drum" });
            d.ShutDown();

            Assert.True(d.IsDisposed);
            // A separate Definitions reads the files ShutDown wrote. CloseDatabase releases it
            // again so the profile can be replaced.
            Definitions reread = new Definitions();
            Assert.Equal(7.5, reread.MinDuration);
            Assert.Equal("Fuel Drum", Assert.Single(reread.database.positions).title);
            reread.CloseDatabase();
        }

        [Fact]
        public void ConnectWithoutSimulatorKeepsRetrying()
        {
            TestEnv.NewProfile();
            MainDialog d = MainDialog.Instance;
            // NewProfile has cleared SIMCONNECT_WORLD, so there is no simulator for this click to
            // find.
            TestEnv.Click(d, "buttonLoad_Click");

            Assert.Null(TestEnv.Get(d, "simconnect"));
            Assert.Equal(1, TestEnv.Get(d, "errorTimeout"));
            Assert.True(((Timer)TestEnv.Get(d, "connectionTimer")).Enabled);
        }
    }
}

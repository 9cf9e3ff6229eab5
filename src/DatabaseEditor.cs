/*
 * One reused window edits saved aircraft on the left and scenes on the right. Initialize must run
 * before the window is shown: it fills both lists and the AI model names that PositionSelected
 * offers for each position. Selection handlers load the details. Each button or choice changes
 * profile.database in place, writes positions.json through Definitions.WritePositionDatabase and
 * leaves simulator work to MainDialog.Instance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using WhereAreMyAircraft.Database;

namespace WhereAreMyAircraft
{
    /// <summary>
    /// Edits the position database: saved aircraft (delete, warp, AI model, send to an airport
    /// as AI traffic) and scenes (on/off, warp to an object, move an object with the user or with
    /// the move keys). Every change is written to the database at once; the main window refreshes
    /// on close.
    /// </summary>
    public class DatabaseEditor : Form
    {
        /// <summary>
        /// A new window is built only after the old one is disposed, so every caller gets the same
        /// instance until then.
        /// </summary>
        public static DatabaseEditor Instance { get { if (instance == null || instance.IsDisposed) instance = new DatabaseEditor(); return instance; } }
        private static DatabaseEditor instance;

        private Definitions profile = Definitions.Instance;
        private ListBox positionList = new ListBox(), sceneList = new ListBox(), objectList = new ListBox();
        private ComboBox aiModelBox = new ComboBox();
        private TextBox icaoBox = new TextBox();
        private Label transitLabel = new Label();
        private CheckBox activeBox = new CheckBox();
        private Button warpObjectButton;
        /// <summary>
        /// Filled by Initialize and reused by every PositionSelected call.
        /// </summary>
        private List<string> models = new List<string>();

        public DatabaseEditor()
        {
            Text = "Database";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            ClientSize = new Size(620, 320);
            // Add returns the control with its own type, so an event can be hooked on the same
            // line.
            Add(positionList, "", 8, 8, 300, 200).SelectedIndexChanged += PositionSelected;
            Add(new Label(), "AI model", 8, 214, 60, 20);
            // DropDownList allows only the listed entries, which PositionSelected builds.
            Add(aiModelBox, "", 70, 211, 238, 21).DropDownStyle = ComboBoxStyle.DropDownList;
            // SelectionChangeCommitted fires only on a user choice, so PositionSelected setting
            // SelectedItem does not write the model back.
            aiModelBox.SelectionChangeCommitted += ModelChosen;
            AddButton("Warp", 8, 242, WarpClick);
            AddButton("Delete", 108, 242, DeleteClick);
            Add(icaoBox, "", 8, 282, 90, 21);
            AddButton("Send as AI", 108, 278, SendClick);
            Add(transitLabel, "", 208, 283, 100, 20);
            Add(sceneList, "", 320, 8, 292, 110).SelectedIndexChanged += SceneSelected;
            Add(activeBox, "Active", 320, 122, 100, 22).Click += ActiveClick;
            Add(objectList, "", 320, 150, 292, 120);
            // The object buttons read the selection at click time and do nothing when no object is
            // selected.
            warpObjectButton = AddButton("Warp", 320, 278, (s, e) => { if (SelectedGuid(objectList) != null) MainDialog.Instance.WarpToStaticObject(SelectedGuid(objectList)); }, 70);
            AddButton("Lock", 394, 278, (s, e) => { if (SelectedGuid(objectList) != null) MainDialog.Instance.SetLockedObject(SelectedGuid(objectList), false); }, 70);
            // Lock and Shift differ only in the flag passed to SetLockedObject.
            AddButton("Shift", 468, 278, (s, e) => { if (SelectedGuid(objectList) != null) MainDialog.Instance.SetLockedObject(SelectedGuid(objectList), true); }, 70);
            AddButton("Release", 542, 278, (s, e) => MainDialog.Instance.ReleaseLockedObject(), 70);
        }

        private T Add<T>(T c, string text, int x, int y, int w, int h) where T : Control
        {
            c.Text = text;
            c.SetBounds(x, y, w, h);
            Controls.Add(c);
            return c;
        }

        private Button AddButton(string text, int x, int y, EventHandler click, int w = 92)
        {
            Button b = Add(new Button(), text, x, y, w, 28);
            b.Click += click;
            return b;
        }

        /// <summary>
        /// Lists positions (guid selected) and scenes, then the AI models; a broken aircraft.cfg
        /// throws after the lists are filled, and the caller reports it.
        /// </summary>
        public void Initialize(string guid)
        {
            positionList.Items.Clear();
            foreach (AircraftPosition p in profile.database.positions)
            {
                ComboItem item = new ComboItem(p.guid, p.DisplayStr);
                positionList.Items.Add(item);
                // Setting SelectedItem raises SelectedIndexChanged before the models are loaded
                // below, which is why PositionSelected runs again at the end.
                if (p.guid == guid) positionList.SelectedItem = item;
            }
            sceneList.Items.Clear();
            objectList.Items.Clear();
            foreach (Scene s in profile.database.scenes) sceneList.Items.Add(new ComboItem(s.guid, s.title));
            models = FindAiModels();
            // Without a matching guid this clears the model box and the status label.
            PositionSelected(null, null);
        }

        /// <summary>
        /// The titles of the [FLTSIM.n] liveries in every SimObjects folder of the simulator's
        /// packages, sorted; empty when the simulator or its folder is missing.
        /// </summary>
        private List<string> FindAiModels()
        {
            List<Livery> liveries = new List<Livery>();
            SceneryFinder finder = new SceneryFinder();
            // If no simulator is found there is no folder to search, and the list stays empty.
            DirectoryInfo packages = finder.mySim == null ? null : new DirectoryInfo(Path.Combine(finder.mySim.LocalCache, "Packages"));
            if (packages != null && packages.Exists)
            {
                // Every folder named SimObjects at any depth below Packages is searched, along
                // with every aircraft.cfg below each of them.
                foreach (DirectoryInfo simObjects in packages.GetDirectories("SimObjects", SearchOption.AllDirectories))
                {
                    foreach (FileInfo cfg in simObjects.GetFiles("aircraft.cfg", SearchOption.AllDirectories))
                    {
                        Livery livery = null;
                        foreach (string raw in File.ReadAllLines(cfg.FullName))
                        {
                            // Text after ';' is a comment and is dropped before matching.
                            string line = raw.Split(';')[0].Trim();
                            // Each section header starts a new livery for [fltsim.…] sections,
                            // matched case-insensitively, and clears it for any other section, so
                            // title lines outside liveries are skipped.
                            if (line.StartsWith("[")) livery = line.ToLower().StartsWith("[fltsim.") ? new Livery(cfg.Directory) : null;
                            if (livery != null && line.ToLower().StartsWith("title") && line.Contains("="))
                            {
                                // Example: title = "Some Livery" ; note gives Some Livery. The
                                // comment is already gone, then the spaces and quotes are trimmed.
                                livery.title = line.Substring(line.IndexOf('=') + 1).Trim().Trim('"');
                                liveries.Add(livery);
                            }
                        }
                    }
                }
            }
            liveries.Sort();
            return liveries.ConvertAll(l => l.title);
        }

        private static string SelectedGuid(ListBox list)
        {
            return list.SelectedItem == null ? null : ((ComboItem)list.SelectedItem).guid;
        }

        private AircraftPosition SelectedPosition()
        {
            // Looked up in the database by guid each time, so edits act on the stored object.
            return profile.database.positions.Find(p => p.guid == SelectedGuid(positionList));
        }

        private void PositionSelected(object sender, EventArgs e)
        {
            AircraftPosition pos = SelectedPosition();
            // Cleared first, so a missing position leaves an empty box and a blank status.
            aiModelBox.Items.Clear();
            transitLabel.Text = "";
            if (pos == null) return;
            // The empty entry stands for no AI model, stored as null.
            aiModelBox.Items.Add("");
            foreach (string m in models) aiModelBox.Items.Add(m);
            // A saved model that is no longer among the installed liveries is still listed, so it
            // can be shown as selected.
            if (!string.IsNullOrEmpty(pos.aiModel) && !models.Contains(pos.aiModel)) aiModelBox.Items.Add(pos.aiModel);
            aiModelBox.SelectedItem = pos.aiModel ?? "";
            if (MainDialog.Instance.IsAiInTransit(pos.guid)) transitLabel.Text = "In transit";
        }

        private void ModelChosen(object sender, EventArgs e)
        {
            AircraftPosition pos = SelectedPosition();
            if (pos == null) return;
            // Choosing the empty entry clears the model, so SendClick falls back to the position's
            // title.
            pos.aiModel = (string)aiModelBox.SelectedItem == "" ? null : (string)aiModelBox.SelectedItem;
            profile.WritePositionDatabase(false);
        }

        private void WarpClick(object sender, EventArgs e)
        {
            if (SelectedGuid(positionList) != null) MainDialog.Instance.WarpMeThere(SelectedGuid(positionList));
        }

        private void DeleteClick(object sender, EventArgs e)
        {
            AircraftPosition pos = SelectedPosition();
            if (pos == null) return;
            // Removed from the database, then from the simulator, then written to disk, and only
            // then from the list.
            profile.database.positions.Remove(pos);
            MainDialog.Instance.RemoveStaticAircraft(pos.guid);
            profile.WritePositionDatabase(false);
            positionList.Items.Remove(positionList.SelectedItem);
        }

        /// <summary>
        /// Sends the selected aircraft from its place to the airport typed in (from the scanned
        /// airports) as AI traffic with its AI model, or its own title.
        /// </summary>
        private void SendClick(object sender, EventArgs e)
        {
            AircraftPosition pos = SelectedPosition();
            // The typed code is trimmed and upper-cased before the exact lookup.
            AirportInformation arrival = profile.gateinfo.GetAirport(icaoBox.Text.Trim().ToUpper());
            // An aircraft already in transit is not sent twice.
            if (pos == null || MainDialog.Instance.IsAiInTransit(pos.guid)) return;
            if (arrival == null)
            {
                transitLabel.Text = "Unknown airport";
                return;
            }
            // The departure name is the nearest scanned airport within 5 nm of the saved position,
            // or DEP when there is none. The coordinates stay the position's own.
            AirportInformation departure = profile.gateinfo.GetClosestAirport(pos.GetLoc(), 5);
            // There is one plan file per position guid. The constructor reads the file if it
            // already exists, but every field used for writing is set below.
            AiFlightPlan plan = new AiFlightPlan(Path.Combine(profile.wamaDocumentsPath, "AIPLAN_" + pos.guid + ".pln"));
            plan.guid = pos.guid;
            plan.aiModel = string.IsNullOrEmpty(pos.aiModel) ? pos.title : pos.aiModel;
            plan.depIcao = departure == null ? "DEP" : departure.icao;
            plan.dplat = pos.latitude;
            plan.dplon = pos.longitude;
            plan.arrIcao = arrival.icao;
            plan.aplat = arrival.latitude;
            plan.aplon = arrival.longitude;
            // From here on MainDialog.Instance takes the plan; this window keeps no reference to
            // it.
            MainDialog.Instance.CreateAiWithFlightplan(plan);
            // Refreshes the status label from IsAiInTransit.
            PositionSelected(null, null);
        }

        private Scene SelectedScene()
        {
            return profile.GetScene(SelectedGuid(sceneList));
        }

        private void SceneSelected(object sender, EventArgs e)
        {
            Scene scene = SelectedScene();
            objectList.Items.Clear();
            if (scene == null) return;
            activeBox.Checked = scene.active;
            foreach (ObjectPosition o in scene.scenery) objectList.Items.Add(new ComboItem(o.guid, o.title));
        }

        /// <summary>
        /// A scene switched off leaves the simulator at once; switched on, the position loop
        /// creates its objects near the user again.
        /// </summary>
        private void ActiveClick(object sender, EventArgs e)
        {
            Scene scene = SelectedScene();
            if (scene == null) return;
            scene.active = activeBox.Checked;
            if (!scene.active) MainDialog.Instance.RemoveOneScene(scene.guid);
            // Written in both cases, so the flag survives a restart.
            profile.WritePositionDatabase(false);
        }
    }
}

/*
 * Builds the cargo window in code and keeps it in step with MainDialog.Instance. The tree holds
 * each payload station with its attached items as child nodes, and the list holds the objects
 * waiting to be loaded. Load and Unload pass the selection to MainDialog and then rebuild both
 * views through Fill, so they show the state after the change. Choosing a list entry also shows
 * the weight stored for its title.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using WhereAreMyAircraft.Database;

namespace WhereAreMyAircraft
{
    /// <summary>
    /// The cargo window: the aircraft's payload stations with their items and weights, and the
    /// scenery objects nearby. Load puts the chosen object into the chosen station with the
    /// weight given (kept per title), Unload puts the chosen item down at a direction from the
    /// nose (degrees) and a distance (feet). The chosen nearby object jumps until another one is
    /// chosen or the window closes.
    /// </summary>
    public class InventoryEditor : Form
    {
        private TreeView tvStations = new TreeView();
        private ListBox lbCargo = new ListBox();
        /// <summary>
        /// Weight runs 0..100000 lbs, direction 0..359 degrees and distance 1..1000 feet; Number
        /// sets each name, range and position.
        /// </summary>
        private NumericUpDown nudWeight = Number("nudWeight", 0, 100000, 350, 250), nudDirection = Number("nudDirection", 0, 359, 90, 250), nudDistance = Number("nudDistance", 1, 1000, 90, 280);

        public InventoryEditor()
        {
            Text = "Cargo";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ClientSize = new Size(520, 310);
            tvStations.Name = "tvStations";
            tvStations.HideSelection = false;
            tvStations.SetBounds(10, 10, 250, 230);
            lbCargo.Name = "lbCargo";
            lbCargo.SetBounds(270, 10, 240, 230);
            lbCargo.FormattingEnabled = true;
            // The list holds the ObjectPosition objects themselves and Format shows only their
            // title, so SelectedItem can be cast back without a lookup.
            lbCargo.Format += (s, e) => e.Value = ((ObjectPosition)e.ListItem).title;
            lbCargo.SelectedIndexChanged += (s, e) =>
            {
                // The event can fire with no entry chosen, so that case is ignored.
                if (lbCargo.SelectedItem == null) return;
                ObjectPosition o = (ObjectPosition)lbCargo.SelectedItem;
                // The weight comes from the per-title store that Load writes, so a title loaded
                // before shows its last weight again.
                nudWeight.Value = (decimal)Definitions.Instance.GetSimoWeight(o.title);
                MainDialog.Instance.StartJumpingObject(o);
            };
            // Distance starts at 20 ft.
            nudDistance.Value = 20;
            Controls.AddRange(new Control[] { tvStations, lbCargo,
                Caption("Direction °", 10, 250), nudDirection, Caption("Distance ft", 10, 280), nudDistance,
                Caption("Weight lbs", 270, 250), nudWeight,
                Command("buttonUnload", "Unload", 180, UnloadClick), Command("buttonLoad", "Load", 440, LoadClick) });
            FormClosed += (s, e) => MainDialog.Instance.StopJumpingObject();
            Fill();
        }

        private static NumericUpDown Number(string name, int min, int max, int x, int y)
        {
            NumericUpDown n = new NumericUpDown { Name = name, Minimum = min, Maximum = max };
            n.SetBounds(x, y, 70, 22);
            return n;
        }

        private static Label Caption(string text, int x, int y)
        {
            return new Label { Text = text, Location = new Point(x, y + 3), AutoSize = true };
        }

        private static Button Command(string name, string text, int x, EventHandler click)
        {
            Button b = new Button { Name = name, Text = text };
            b.SetBounds(x, 262, 70, 28);
            b.Click += click;
            return b;
        }

        /// <summary>
        /// Lists the stations (name and weight) with their items, and the objects nearby.
        /// </summary>
        private void Fill()
        {
            tvStations.Nodes.Clear();
            // Each station node's Tag holds its PayloadStation and each child's Tag its
            // InventoryItem; the casts in LoadClick and UnloadClick depend on this.
            foreach (PayloadStation ps in MainDialog.Instance.payloadStations.Values)
            {
                TreeNode station = tvStations.Nodes.Add(ps.stationName + ": " + ps.currentStationWeight + " lbs");
                station.Tag = ps;
                foreach (InventoryItem ii in ps.attachedItems) station.Nodes.Add(ii.simObjectTitle + ": " + ii.weight + " lbs").Tag = ii;
            }
            tvStations.ExpandAll();
            lbCargo.Items.Clear();
            foreach (ObjectPosition o in MainDialog.Instance.cargoToLoad.Values) lbCargo.Items.Add(o);
        }

        private void LoadClick(object sender, EventArgs e)
        {
            TreeNode node = tvStations.SelectedNode;
            // Both a tree node and a list entry must be chosen, otherwise nothing happens.
            if (node == null || lbCargo.SelectedItem == null) return;
            ObjectPosition o = (ObjectPosition)lbCargo.SelectedItem;
            // The weight is stored for the title first, so choosing the same title later shows
            // this value.
            Definitions.Instance.AddSimoWeight(o.title, (double)nudWeight.Value);
            // A selected item node loads into its parent station; a selected station node loads
            // into itself.
            MainDialog.Instance.LoadPayloadItem((PayloadStation)(node.Parent ?? node).Tag, o);
            Fill();
        }

        private void UnloadClick(object sender, EventArgs e)
        {
            TreeNode node = tvStations.SelectedNode;
            // Only item nodes have a parent, so a selected station or no selection does nothing.
            if (node == null || node.Parent == null) return;
            // Direction is in degrees from the nose and distance in feet; e.g. 90 and 20 put the
            // item 20 ft away at 90° from the nose.
            MainDialog.Instance.UnLoadPayloadItem((PayloadStation)node.Parent.Tag, (InventoryItem)node.Tag, (double)nudDirection.Value, (double)nudDistance.Value);
            Fill();
        }
    }
}

/*
 * A window that lists the saved positions and hands the picked one to the main window. Initialize
 * fills the list, and a double click or Select passes the entry's guid to SelectAircraft.
 */
using System.Drawing;
using System.Windows.Forms;
using WhereAreMyAircraft.Database;

namespace WhereAreMyAircraft
{
    /// <summary>
    /// A list of the saved positions; picking one (double click or Select) selects it in the
    /// window that opened the list.
    /// </summary>
    public class SelectPosition : Form
    {
        public enum ORIGIN
        {
            MainDialog
        }

        /// <summary>
        /// Once the window has been disposed, a fresh one is created, so the list can be opened
        /// again.
        /// </summary>
        public static SelectPosition Instance { get { if (instance == null || instance.IsDisposed) instance = new SelectPosition(); return instance; } }
        private static SelectPosition instance;

        private ListBox list = new ListBox();

        public SelectPosition()
        {
            Text = "Select a position";
            ClientSize = new Size(360, 300);
            list.Dock = DockStyle.Fill;
            list.DoubleClick += Picked;
            Button select = new Button();
            select.Text = "Select";
            select.Dock = DockStyle.Bottom;
            select.Click += Picked;
            Controls.AddRange(new Control[] { list, select });
        }

        public void Initialize(ORIGIN origin)
        {
            // The list is refilled on every call, in database order, so entries from an earlier
            // call do not pile up.
            list.Items.Clear();
            foreach (AircraftPosition p in Definitions.Instance.database.positions) list.Items.Add(new ComboItem(p.guid, p.DisplayStr));
        }

        private void Picked(object sender, System.EventArgs e)
        {
            // With nothing selected, the window stays open.
            if (list.SelectedItem == null) return;
            MainDialog.Instance.SelectAircraft(((ComboItem)list.SelectedItem).guid);
            Close();
        }
    }
}

using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace WhereAreMyAircraft.KML
{
    /// <summary>
    /// Starts or stops the live view and edits the profile's settings for it, which are saved
    /// when the form closes. The button shows whether the live view runs.
    /// </summary>
    public class GoogleEarthStarter : Form
    {
        private Button toggle = new Button();
        private Timer stateTimer = new Timer();

        public GoogleEarthStarter()
        {
            Text = "Live view";
            ClientSize = new Size(360, 220);
            PropertyGrid grid = new PropertyGrid();
            grid.Dock = DockStyle.Fill;
            grid.ToolbarVisible = false;
            grid.SelectedObject = Definitions.Instance;
            // Mono's PropertyGrid keeps a filter only once it holds an object, and applies it on Refresh.
            grid.BrowsableAttributes = new AttributeCollection(new CategoryAttribute("Earth viewer"));
            grid.Refresh();
            toggle.Name = "buttonToggle";
            toggle.Dock = DockStyle.Bottom;
            toggle.Height = 32;
            toggle.Click += (s, e) => MainDialog.Instance.ToggleGeLive();
            Controls.Add(grid);
            Controls.Add(toggle);
            // The live view counts as running from its first export on.
            stateTimer.Interval = 250;
            stateTimer.Tick += (s, e) => ShowState();
            stateTimer.Start();
            ShowState();
            FormClosed += (s, e) =>
            {
                stateTimer.Dispose();
                Definitions.Instance.WriteXML();
            };
        }

        private void ShowState()
        {
            toggle.Text = MainDialog.Instance.geLiveActive ? "Running: stop the live view" : "Stopped: start the live view";
        }
    }
}

using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace WhereAreMyAircraft
{
    /// <summary>
    /// The settings window: the profile's general settings in a property grid, written to the
    /// settings file when the window closes; "Scan scenery" opens the scenery scanner.
    /// </summary>
    public class AppSettings : Form
    {
        public AppSettings()
        {
            Text = "Settings";
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            ClientSize = new Size(420, 460);
            PropertyGrid grid = new PropertyGrid { Name = "propertyGrid", Dock = DockStyle.Fill, ToolbarVisible = false };
            grid.SelectedObject = Definitions.Instance;
            // Mono's grid applies the filter only when it is set after the object and refreshed.
            grid.BrowsableAttributes = new AttributeCollection(new CategoryAttribute("General"));
            grid.Refresh();
            Button scan = new Button { Name = "buttonScan", Text = "Scan scenery", Dock = DockStyle.Bottom, Height = 30 };
            scan.Click += (s, e) => MainDialog.Instance.DebugSceneryScanner();
            Controls.AddRange(new Control[] { grid, scan });
            FormClosed += (s, e) => Definitions.Instance.WriteXML();
        }
    }
}

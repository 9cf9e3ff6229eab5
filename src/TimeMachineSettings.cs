using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace WhereAreMyAircraft
{
    /// <summary>
    /// The profile's time machine settings in a property grid; saved when the form closes.
    /// </summary>
    public class TimeMachineSettings : Form
    {
        public TimeMachineSettings()
        {
            Text = "Time machine";
            ClientSize = new Size(360, 320);
            PropertyGrid grid = new PropertyGrid();
            grid.Name = "grid";
            grid.Dock = DockStyle.Fill;
            grid.ToolbarVisible = false;
            grid.SelectedObject = Definitions.Instance;
            // Mono's PropertyGrid keeps a filter only once it holds an object, and applies it on Refresh.
            grid.BrowsableAttributes = new AttributeCollection(new CategoryAttribute("Time machine"));
            grid.Refresh();
            Controls.Add(grid);
            FormClosed += (s, e) => Definitions.Instance.WriteXML();
        }
    }
}

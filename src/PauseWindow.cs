using System.Windows.Forms;

namespace WhereAreMyAircraft
{
    /// <summary>
    /// The window shown while the simulator is paused; the main window closes it when the
    /// simulator quits.
    /// </summary>
    public class PauseWindow : Form
    {
    }
}

using System.Windows.Forms;

namespace WhereAreMyAircraft.KML
{
    public class GoogleEarthStarter : Form
    {
    }
}

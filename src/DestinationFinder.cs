using System.Windows.Forms;

namespace WhereAreMyAircraft
{
    public class DestinationFinder : Form
    {
        public DestinationFinder(GeoLocation userPosition)
        {
        }
    }
}

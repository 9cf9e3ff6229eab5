using System.Windows.Forms;

namespace WhereAreMyAircraft
{
    public class SceneryScanner : Form
    {
        
    }
}

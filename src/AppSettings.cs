using System.Windows.Forms;

namespace WhereAreMyAircraft
{
    public class AppSettings : Form
    {
        
    }
}

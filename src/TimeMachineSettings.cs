using System.Windows.Forms;

namespace WhereAreMyAircraft
{
    public class TimeMachineSettings : Form
    {
        
    }
}

using System.Windows.Forms;

namespace WhereAreMyAircraft.Logbook
{
    public class EditLogBook : Form
    {
    }
}

using System.Windows.Forms;

namespace WhereAreMyAircraft
{
    public class MigrateAccount : Form
    {
        public MigrateAccount(string oldUserPath)
        {
        }
    }
}

using System.Windows.Forms;

namespace WhereAreMyAircraft
{
    public class DatabaseEditor : Form
    {
        public static DatabaseEditor Instance { get { if (instance == null || instance.IsDisposed) instance = new DatabaseEditor(); return instance; } }
        private static DatabaseEditor instance;

        public void Initialize(string guid)
        {
        }
    }
}

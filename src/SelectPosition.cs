using System.Windows.Forms;

namespace WhereAreMyAircraft
{
    public class SelectPosition : Form
    {
        public enum ORIGIN
        {
            MainDialog
        }

        public static SelectPosition Instance { get { if (instance == null || instance.IsDisposed) instance = new SelectPosition(); return instance; } }
        private static SelectPosition instance;

        public void Initialize(ORIGIN origin)
        {
        }
    }
}

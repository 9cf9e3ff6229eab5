using System.Windows.Forms;

namespace WhereAreMyAircraft
{
    public class InventoryEditor : Form
    {
        
    }
}

using System;
using System.Drawing;
using System.Windows.Forms;

namespace WhereAreMyAircraft
{
    /// <summary>
    /// Scans the simulator's airports, runways, helipads and parking spots into the gate database
    /// through MsfsSceneryHandler and shows what the handler reports. A full scan reports its last
    /// airport once, at the end; the handler is closed then.
    /// </summary>
    public class SceneryScanner : Form
    {
        private ListBox lbAirports = new ListBox();
        private Label lblStatus = new Label();
        private MsfsSceneryHandler handler;
        private bool complete;
        private int gates;

        public SceneryScanner()
        {
            Text = "Scenery scanner";
            ClientSize = new Size(320, 240);
            lbAirports.Dock = DockStyle.Fill;
            lblStatus.Dock = DockStyle.Bottom;
            lblStatus.Text = "Scanning the simulator's scenery...";
            Controls.Add(lbAirports);
            Controls.Add(lblStatus);
            Load += SceneryScanner_Load;
        }

        private void SceneryScanner_Load(object sender, EventArgs e)
        {
            handler = new MsfsSceneryHandler();
            handler.StartupComplete += (s, a) => handler.ScanScenery();
            handler.ReportProgress += (s, a) => lblStatus.Text = (gates += 498) + " gates stored...";
            handler.SceneryScanned += Handler_SceneryScanned;
            handler.FormClosed += (s, a) =>
            {
                if (!complete) lblStatus.Text = "No connection to the simulator";
            };
            handler.Show();
        }

        private void Handler_SceneryScanned(string icao)
        {
            lbAirports.Items.Add(icao);
            complete = true;
            lblStatus.Text = "Scan complete";
            handler.StopScanning();
        }
    }
}

using System;
using System.Drawing;
using System.Windows.Forms;
using WhereAreMyAircraft.Database;

namespace WhereAreMyAircraft
{
    /// <summary>
    /// Proposes destinations: the database's airports within RangeNm of the user, nearest first,
    /// with the distance and the time at the aircraft's cruise speed (knots). Refresh reads the
    /// airport list again from the simulator; that replaces the whole gate database.
    /// </summary>
    public class DestinationFinder : Form
    {
        const double RangeNm = 500;
        private GeoLocation userPosition;
        private ListView lvAirports = new ListView();
        private Button buttonRefresh = new Button();

        public DestinationFinder(GeoLocation userPosition)
        {
            this.userPosition = userPosition;
            Text = "Where are you to fly?";
            ClientSize = new Size(360, 400);
            lvAirports.Dock = DockStyle.Fill;
            lvAirports.View = View.Details;
            lvAirports.FullRowSelect = true;
            lvAirports.Columns.Add("Airport", 100);
            lvAirports.Columns.Add("Distance (nm)", 110);
            lvAirports.Columns.Add("Time", 100);
            buttonRefresh.Text = "Read the airports from the simulator";
            buttonRefresh.Dock = DockStyle.Bottom;
            buttonRefresh.Click += buttonRefresh_Click;
            Controls.Add(lvAirports);
            Controls.Add(buttonRefresh);
            FillList();
        }

        private void FillList()
        {
            lvAirports.Items.Clear();
            foreach (AirportInformation ap in Definitions.Instance.gateinfo.GetAirports(userPosition, RangeNm))
            {
                double nm = GeoCalc.distanceFeet(userPosition, new GeoLocation(ap.latitude, ap.longitude)) / Definitions.NmInFeet;
                double hours = nm / userPosition.CruiseSpeed;
                // Without a cruise speed (0) no time is given.
                string time = userPosition.CruiseSpeed > 0 ? (int)hours + ":" + ((int)(hours * 60 % 60)).ToString("00") : "";
                lvAirports.Items.Add(new ListViewItem(new[] { ap.icao, nm.ToString("0.0"), time }));
            }
        }

        private void buttonRefresh_Click(object sender, EventArgs e)
        {
            buttonRefresh.Enabled = false;
            MsfsSceneryHandler handler = new MsfsSceneryHandler();
            handler.StartupComplete += (s, a) => handler.GetAllAirports();
            handler.AirportsCollcted += (s, a) => handler.StopScanning();
            handler.FormClosed += (s, a) =>
            {
                buttonRefresh.Enabled = true;
                FillList();
            };
            handler.Show();
        }
    }
}

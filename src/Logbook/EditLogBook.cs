/*
 * Lists every logged flight in a details view built once when the window opens, tagging each row
 * with its LogEntry so the handlers can get the entry back without another lookup. Selecting a row
 * reloads the screenshot list for that entry's guid. Resume passes the selected entry to
 * MainDialog.ResumeLog and shows one of three messages, picked by the number it returns.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WhereAreMyAircraft.Logbook
{
    /// <summary>
    /// The logged flights, the screenshots of the selected one, and Resume, which continues
    /// logging the selected flight in the connected aircraft.
    /// </summary>
    public class EditLogBook : Form
    {
        private ListView flights = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
        private ListBox shots = new ListBox { Dock = DockStyle.Bottom, Height = 90 };
        private Button resume = new Button { Text = "Resume", Dock = DockStyle.Left };
        private Label answer = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };

        public EditLogBook()
        {
            Text = "Logbook";
            Size = new Size(780, 440);
            foreach (string c in new[] { "Aircraft", "From", "Departure", "To", "Arrival", "Duration" })
            {
                // Aircraft gets 200 pixels, names shorter than five letters (From, To) get 60, and
                // the rest get 120.
                flights.Columns.Add(c, c == "Aircraft" ? 200 : c.Length < 5 ? 60 : 120);
            }
            foreach (LogEntry e in Definitions.Instance.logBook.GetEntries())
            {
                // ForceLogbookSave stores an unfinished flight with an empty arrival location;
                // its duration field still holds the departure time.
                bool landed = e.arrival != null && e.arrival.location != "";
                // A missing departure or arrival leaves empty cells through the null-conditional
                // operator. For a landed flight, durationsim 5400 shows as 1:30:00.
                flights.Items.Add(new ListViewItem(new[] { e.aircraft, e.departure?.location, e.departure?.timestamp.ToString("yyyy-MM-dd HH:mm"),
                    e.arrival?.location, e.arrival?.timestamp.ToString("yyyy-MM-dd HH:mm"), landed ? TimeSpan.FromSeconds(e.durationsim).ToString(@"h\:mm\:ss") : "-" }) { Tag = e });
            }
            flights.SelectedIndexChanged += flights_SelectedIndexChanged;
            resume.Click += resume_Click;
            Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = 30 };
            bottom.Controls.Add(answer);
            bottom.Controls.Add(resume);
            Controls.Add(flights);
            Controls.Add(shots);
            Controls.Add(bottom);
        }

        /// <summary>
        /// Null when no row is selected; MultiSelect is off, so there is at most one selected item.
        /// </summary>
        private LogEntry Selected => flights.SelectedItems.Count > 0 ? (LogEntry)flights.SelectedItems[0].Tag : null;

        private void flights_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The list is cleared before the null check, so deselecting a row leaves it empty
            // instead of still showing the previous flight's shots.
            shots.Items.Clear();
            if (Selected == null) return;
            foreach (ScreenShot s in Definitions.Instance.logBook.GetScreenShots(Selected.guid))
            {
                shots.Items.Add(s.timestamp.ToString("HH:mm:ss") + "  " + s.jpgPath);
            }
        }

        private void resume_Click(object sender, EventArgs e)
        {
            if (Selected == null) return;
            // ResumeLog's result indexes the messages: 0 means resumed, 1 means not connected, 2
            // means another aircraft. A value outside 0 to 2 throws IndexOutOfRangeException.
            answer.Text = new[] { "Resumed: the flight is logged on.", "Not connected to the simulator.", "Flown by another aircraft." }[MainDialog.Instance.ResumeLog(Selected)];
        }
    }
}

/*
 * A small tool window, kept out of the taskbar, shows the text centred in one label and closes
 * itself on the first tick of its timer. The timer starts on Shown, so the time counts from
 * display, and is disposed on FormClosed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WhereAreMyAircraft.Helpers
{
    /// <summary>
    /// Shows a text and closes itself after the given seconds.
    /// </summary>
    public class TimedMessage : Form
    {
        private Timer closeTimer = new Timer();

        public TimedMessage(string text, int seconds)
        {
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ShowInTaskbar = false;
            Text = "Where are my aircraft?";
            ClientSize = new Size(360, 90);
            Label label = new Label();
            label.Name = "lblMessage";
            label.Text = text;
            label.Dock = DockStyle.Fill;
            label.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(label);
            // Interval is in milliseconds: 3 seconds give 3000.
            closeTimer.Interval = seconds * 1000;
            closeTimer.Tick += (s, e) => Close();
            Shown += (s, e) => closeTimer.Start();
            FormClosed += (s, e) => closeTimer.Dispose();
        }
    }
}

using System;
using System.Drawing;
using System.Windows.Forms;

namespace WhereAreMyAircraft
{
    /// <summary>
    /// Asks before the program ends: Yes shuts the main window down, No keeps it.
    /// </summary>
    public class QuitDialog : Form
    {
        private bool answered = false;

        public QuitDialog()
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            Text = "Where are my aircraft?";
            ClientSize = new Size(300, 100);
            Label question = new Label();
            question.Text = "Quit Where are my aircraft?";
            question.SetBounds(12, 12, 276, 30);
            Button yes = new Button();
            yes.Name = "buttonYes";
            yes.Text = "Yes";
            yes.SetBounds(60, 55, 80, 28);
            yes.Click += (s, e) => Answer(true);
            Button no = new Button();
            no.Name = "buttonNo";
            no.Text = "No";
            no.SetBounds(160, 55, 80, 28);
            no.Click += (s, e) => Answer(false);
            Controls.AddRange(new Control[] { question, yes, no });
            AcceptButton = yes;
            CancelButton = no;
            // Closing the dialog without an answer keeps the program running.
            FormClosed += (s, e) => { if (!answered) MainDialog.Instance.DontShutDown(); };
        }

        private void Answer(bool quit)
        {
            answered = true;
            Close();
            // The shutdown waits until the main window's close handler that opened this dialog
            // has returned, so its message loop sees the window close.
            MainDialog main = MainDialog.Instance;
            if (quit) main.BeginInvoke(new Action(main.ShutDown));
            else main.DontShutDown();
        }
    }
}

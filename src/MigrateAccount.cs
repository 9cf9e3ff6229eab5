/*
 * A dialog that offers to move stored file paths from an old account's folder to the current
 * documents folder. The constructor fixes both prefixes with a trailing separator and builds the
 * controls. OK runs Migrated over each position's flight file and the default vehicle's, passes
 * the same two prefixes to the logbook, writes the position database and closes with OK. Cancel
 * closes the dialog without changing anything.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using WhereAreMyAircraft.Database;

namespace WhereAreMyAircraft
{
    /// <summary>
    /// Stored paths point at another account's documents folder: OK rewrites that prefix to the
    /// current documents folder in the positions' flight files and in the logbook, and saves.
    /// </summary>
    public class MigrateAccount : Form
    {
        private string oldPath, newPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

        public MigrateAccount(string oldUserPath)
        {
            // Only whole folder names match: /home/old never rewrites /home/older.
            oldPath = oldUserPath + Path.DirectorySeparatorChar;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Text = "Account changed";
            ClientSize = new Size(420, 110);
            Label label = new Label();
            label.Text = "Saved files point at " + oldUserPath + ".\nMove these paths to " + newPath + "?";
            // The separator is added only after the label text is built, so the question shows the
            // bare folder name.
            newPath += Path.DirectorySeparatorChar;
            label.SetBounds(12, 12, 396, 50);
            Button ok = new Button();
            ok.Name = "buttonOk";
            ok.Text = "OK";
            ok.SetBounds(120, 70, 80, 28);
            ok.Click += OkClick;
            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.SetBounds(220, 70, 80, 28);
            cancel.DialogResult = DialogResult.Cancel;
            Controls.AddRange(new Control[] { label, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
        }

        private void OkClick(object sender, EventArgs e)
        {
            Definitions profile = Definitions.Instance;
            foreach (AircraftPosition pos in profile.database.positions)
            {
                pos.flightFile = Migrated(pos.flightFile);
            }
            if (profile.database.defaultVehicle != null) profile.database.defaultVehicle.flightFile = Migrated(profile.database.defaultVehicle.flightFile);
            profile.logBook.MigratePaths(oldPath, newPath);
            profile.WritePositionDatabase(false);
            DialogResult = DialogResult.OK;
        }

        private string Migrated(string path)
        {
            // The match ignores case, and null or paths outside the old folder come back
            // unchanged. For example, with old folder C:\Users\a, the path C:\USERS\A\x.flt keeps
            // "x.flt" after the 11-character prefix and becomes the documents folder plus "x.flt".
            if (path == null || !path.StartsWith(oldPath, StringComparison.OrdinalIgnoreCase)) return path;
            return newPath + path.Substring(oldPath.Length);
        }
    }
}

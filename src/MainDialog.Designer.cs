using System.Drawing;
using System.Windows.Forms;

namespace WhereAreMyAircraft
{
    public partial class MainDialog
    {
        /// <summary>
        /// Creates the controls declared in the Controls region of MainDialog.cs and wires their
        /// handlers. Load, FormClosing, MouseClick, Resize, the combo box key and mouse handlers,
        /// the drag handlers of pnlTop/lblTop and the ibLogBook hover handlers are wired by the
        /// constructor, not here.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            pnlTop = new Panel();
            pictureBox1 = new PictureBox();
            lblTop = new Label();
            lbMinimize = new Label();
            lblClose = new Label();
            pnlMain = new Panel();
            groupBox1 = new GroupBox();
            buttonLoad = new IconButton();
            buttonSettings = new IconButton();
            buttonDatabase = new IconButton();
            buttonClose = new IconButton();
            groupBox2 = new GroupBox();
            pbAutostart = new PictureBox();
            label1 = new Label();
            pbAutosave = new PictureBox();
            label2 = new Label();
            pbAutowarp = new PictureBox();
            label3 = new Label();
            pbAutoMinimize = new PictureBox();
            label4 = new Label();
            pbMoveOwnAc = new PictureBox();
            lbMoveOwnAc = new Label();
            pbRec = new PictureBox();
            groupBox5 = new GroupBox();
            comboBoxPlaneModels = new ComboBox();
            cbCurrentPos = new CheckBox();
            buttonSave = new IconButton();
            buttonWarp = new IconButton();
            buttonEnter = new IconButton();
            buttonFlyThis = new IconButton();
            bLeave = new IconButton();
            groupBox3 = new GroupBox();
            cbFlightNumber = new CheckBox();
            tbFlightNumber = new TextBox();
            buttonSendFltNum = new IconButton();
            cbFlightPlan = new CheckBox();
            buttonFlightPlan = new IconButton();
            groupBox6 = new GroupBox();
            rbLocal = new RadioButton();
            rbZulu = new RadioButton();
            cbChangeTime = new CheckBox();
            dtpDate = new DateTimePicker();
            dtpTime = new DateTimePicker();
            groupBox4 = new GroupBox();
            ibLogBook = new IconButton();
            ibTimeMachine = new IconButton();
            cbActivateTM = new CheckBox();
            ibDestinations = new IconButton();
            buttonGoogleEarth = new IconButton();
            iBGeLiveView = new IconButton();
            ibCargo = new ResizeIconButton();
            openFileDialog1 = new OpenFileDialog();
            pnlTop.SuspendLayout();
            pnlMain.SuspendLayout();
            SuspendLayout();
            // pnlTop
            pnlTop.BackColor = Color.White;
            pnlTop.Controls.Add(pictureBox1);
            pnlTop.Controls.Add(lblTop);
            pnlTop.Controls.Add(lbMinimize);
            pnlTop.Controls.Add(lblClose);
            pnlTop.Location = new Point(0, 0);
            pnlTop.Name = "pnlTop";
            pnlTop.Size = new Size(560, 40);
            // pictureBox1
            pictureBox1.Image = Properties.Resources.wamaicon;
            pictureBox1.Location = new Point(6, 5);
            pictureBox1.Name = "pictureBox1";
            pictureBox1.Size = new Size(30, 30);
            pictureBox1.SizeMode = PictureBoxSizeMode.StretchImage;
            pictureBox1.TabStop = false;
            // lblTop
            lblTop.AutoSize = true;
            lblTop.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            lblTop.Location = new Point(44, 12);
            lblTop.Name = "lblTop";
            // lbMinimize
            lbMinimize.AutoSize = true;
            lbMinimize.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Bold, GraphicsUnit.Point, 0);
            lbMinimize.Location = new Point(508, 6);
            lbMinimize.Name = "lbMinimize";
            lbMinimize.Text = "_";
            lbMinimize.Click += lbMinimize_Click;
            // lblClose
            lblClose.AutoSize = true;
            lblClose.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Bold, GraphicsUnit.Point, 0);
            lblClose.ForeColor = ColorTranslator.FromHtml("#FF5A00");
            lblClose.Location = new Point(532, 9);
            lblClose.Name = "lblClose";
            lblClose.Text = "X";
            lblClose.Click += lblClose_Click;
            // pnlMain
            pnlMain.Controls.Add(groupBox1);
            pnlMain.Controls.Add(groupBox2);
            pnlMain.Controls.Add(groupBox5);
            pnlMain.Controls.Add(groupBox3);
            pnlMain.Controls.Add(groupBox6);
            pnlMain.Controls.Add(groupBox4);
            pnlMain.Location = new Point(0, 40);
            pnlMain.Name = "pnlMain";
            pnlMain.Size = new Size(560, 480);
            // groupBox1
            groupBox1.Controls.Add(buttonLoad);
            groupBox1.Controls.Add(buttonSettings);
            groupBox1.Controls.Add(buttonDatabase);
            groupBox1.Controls.Add(buttonClose);
            groupBox1.Location = new Point(10, 6);
            groupBox1.Name = "groupBox1";
            groupBox1.Size = new Size(186, 110);
            groupBox1.Text = "Simulator";
            // buttonLoad
            buttonLoad.Location = new Point(10, 22);
            buttonLoad.Name = "buttonLoad";
            buttonLoad.Size = new Size(80, 30);
            buttonLoad.Text = "Connect";
            buttonLoad.Click += buttonLoad_Click;
            // buttonSettings
            buttonSettings.Location = new Point(96, 22);
            buttonSettings.Name = "buttonSettings";
            buttonSettings.Size = new Size(80, 30);
            buttonSettings.Text = "Settings";
            buttonSettings.Click += buttonSettings_Click;
            // buttonDatabase
            buttonDatabase.Location = new Point(10, 64);
            buttonDatabase.Name = "buttonDatabase";
            buttonDatabase.Size = new Size(80, 30);
            buttonDatabase.Text = "Database";
            buttonDatabase.Click += buttonDatabase_Click;
            // buttonClose
            buttonClose.Location = new Point(96, 64);
            buttonClose.Name = "buttonClose";
            buttonClose.Size = new Size(80, 30);
            buttonClose.Text = "Close";
            buttonClose.Click += buttonClose_Click;
            // groupBox2
            groupBox2.Controls.Add(pbAutostart);
            groupBox2.Controls.Add(label1);
            groupBox2.Controls.Add(pbAutosave);
            groupBox2.Controls.Add(label2);
            groupBox2.Controls.Add(pbAutowarp);
            groupBox2.Controls.Add(label3);
            groupBox2.Controls.Add(pbAutoMinimize);
            groupBox2.Controls.Add(label4);
            groupBox2.Controls.Add(pbMoveOwnAc);
            groupBox2.Controls.Add(lbMoveOwnAc);
            groupBox2.Controls.Add(pbRec);
            groupBox2.Location = new Point(206, 6);
            groupBox2.Name = "groupBox2";
            groupBox2.Size = new Size(344, 110);
            groupBox2.Text = "Options";
            // pbAutostart
            pbAutostart.Image = Properties.Resources.WAMA_off;
            pbAutostart.Location = new Point(12, 24);
            pbAutostart.Name = "pbAutostart";
            pbAutostart.Size = new Size(32, 16);
            pbAutostart.SizeMode = PictureBoxSizeMode.StretchImage;
            pbAutostart.TabStop = false;
            pbAutostart.Click += pbAutostart_Click;
            // label1
            label1.AutoSize = true;
            label1.Location = new Point(50, 25);
            label1.Name = "label1";
            label1.Text = "Autostart";
            // pbAutosave
            pbAutosave.Image = Properties.Resources.WAMA_off;
            pbAutosave.Location = new Point(12, 50);
            pbAutosave.Name = "pbAutosave";
            pbAutosave.Size = new Size(32, 16);
            pbAutosave.SizeMode = PictureBoxSizeMode.StretchImage;
            pbAutosave.TabStop = false;
            pbAutosave.Click += pbAutosave_Click;
            // label2
            label2.AutoSize = true;
            label2.Location = new Point(50, 51);
            label2.Name = "label2";
            label2.Text = "Autosave";
            // pbAutowarp
            pbAutowarp.Image = Properties.Resources.WAMA_off;
            pbAutowarp.Location = new Point(12, 76);
            pbAutowarp.Name = "pbAutowarp";
            pbAutowarp.Size = new Size(32, 16);
            pbAutowarp.SizeMode = PictureBoxSizeMode.StretchImage;
            pbAutowarp.TabStop = false;
            pbAutowarp.Click += pbAutowarp_Click;
            // label3
            label3.AutoSize = true;
            label3.Location = new Point(50, 77);
            label3.Name = "label3";
            label3.Text = "Autowarp";
            // pbAutoMinimize
            pbAutoMinimize.Image = Properties.Resources.WAMA_off;
            pbAutoMinimize.Location = new Point(150, 24);
            pbAutoMinimize.Name = "pbAutoMinimize";
            pbAutoMinimize.Size = new Size(32, 16);
            pbAutoMinimize.SizeMode = PictureBoxSizeMode.StretchImage;
            pbAutoMinimize.TabStop = false;
            pbAutoMinimize.Click += pbAutoMinimize_Click;
            // label4
            label4.AutoSize = true;
            label4.Location = new Point(188, 25);
            label4.Name = "label4";
            label4.Text = "Auto minimize";
            // pbMoveOwnAc
            pbMoveOwnAc.Image = Properties.Resources.WAMA_off;
            pbMoveOwnAc.Location = new Point(150, 50);
            pbMoveOwnAc.Name = "pbMoveOwnAc";
            pbMoveOwnAc.Size = new Size(32, 16);
            pbMoveOwnAc.SizeMode = PictureBoxSizeMode.StretchImage;
            pbMoveOwnAc.TabStop = false;
            pbMoveOwnAc.Click += pbMoveOwnAc_Click;
            // lbMoveOwnAc
            lbMoveOwnAc.AutoSize = true;
            lbMoveOwnAc.Location = new Point(188, 51);
            lbMoveOwnAc.Name = "lbMoveOwnAc";
            lbMoveOwnAc.Text = "Move own aircraft";
            // pbRec
            pbRec.Image = Properties.Resources.led_circle_green_dark;
            pbRec.Location = new Point(316, 76);
            pbRec.Name = "pbRec";
            pbRec.Size = new Size(16, 16);
            pbRec.SizeMode = PictureBoxSizeMode.StretchImage;
            pbRec.TabStop = false;
            // groupBox5
            groupBox5.Controls.Add(comboBoxPlaneModels);
            groupBox5.Controls.Add(cbCurrentPos);
            groupBox5.Controls.Add(buttonSave);
            groupBox5.Controls.Add(buttonWarp);
            groupBox5.Controls.Add(buttonEnter);
            groupBox5.Controls.Add(buttonFlyThis);
            groupBox5.Controls.Add(bLeave);
            groupBox5.Location = new Point(10, 122);
            groupBox5.Name = "groupBox5";
            groupBox5.Size = new Size(540, 90);
            groupBox5.Text = "Aircraft";
            // comboBoxPlaneModels
            comboBoxPlaneModels.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBoxPlaneModels.Location = new Point(10, 20);
            comboBoxPlaneModels.Name = "comboBoxPlaneModels";
            comboBoxPlaneModels.Size = new Size(400, 21);
            comboBoxPlaneModels.SelectedIndexChanged += comboBoxPlaneModels_SelectedIndexChanged;
            comboBoxPlaneModels.DropDown += AdjustWidthComboBox_DropDown;
            // cbCurrentPos
            cbCurrentPos.AutoSize = true;
            cbCurrentPos.Location = new Point(420, 22);
            cbCurrentPos.Name = "cbCurrentPos";
            cbCurrentPos.Text = "current position";
            // buttonSave
            buttonSave.Location = new Point(10, 50);
            buttonSave.Name = "buttonSave";
            buttonSave.Size = new Size(80, 30);
            buttonSave.Text = "Save";
            buttonSave.Click += buttonSave_Click;
            // buttonWarp
            buttonWarp.Location = new Point(96, 50);
            buttonWarp.Name = "buttonWarp";
            buttonWarp.Size = new Size(80, 30);
            buttonWarp.Text = "Warp";
            buttonWarp.Click += buttonWarp_Click;
            // buttonEnter
            buttonEnter.Location = new Point(182, 50);
            buttonEnter.Name = "buttonEnter";
            buttonEnter.Size = new Size(80, 30);
            buttonEnter.Text = "Enter";
            buttonEnter.Click += buttonEnter_Click;
            // buttonFlyThis
            buttonFlyThis.Location = new Point(268, 50);
            buttonFlyThis.Name = "buttonFlyThis";
            buttonFlyThis.Size = new Size(80, 30);
            buttonFlyThis.Text = "Fly this";
            buttonFlyThis.Click += buttonFlyThis_Click;
            // bLeave
            bLeave.Location = new Point(354, 50);
            bLeave.Name = "bLeave";
            bLeave.Size = new Size(80, 30);
            bLeave.Text = "Leave";
            bLeave.Click += bLeave_Click;
            // groupBox3
            groupBox3.Controls.Add(cbFlightNumber);
            groupBox3.Controls.Add(tbFlightNumber);
            groupBox3.Controls.Add(buttonSendFltNum);
            groupBox3.Controls.Add(cbFlightPlan);
            groupBox3.Controls.Add(buttonFlightPlan);
            groupBox3.Location = new Point(10, 218);
            groupBox3.Name = "groupBox3";
            groupBox3.Size = new Size(540, 80);
            groupBox3.Text = "Flight";
            // cbFlightNumber
            cbFlightNumber.AutoSize = true;
            cbFlightNumber.Location = new Point(10, 22);
            cbFlightNumber.Name = "cbFlightNumber";
            cbFlightNumber.Text = "Flight number";
            cbFlightNumber.CheckedChanged += cbFlightNumber_CheckedChanged;
            // tbFlightNumber
            tbFlightNumber.Location = new Point(130, 20);
            tbFlightNumber.Name = "tbFlightNumber";
            tbFlightNumber.Size = new Size(120, 20);
            tbFlightNumber.TextChanged += tbFlightNumber_TextChanged;
            // buttonSendFltNum
            buttonSendFltNum.Location = new Point(260, 15);
            buttonSendFltNum.Name = "buttonSendFltNum";
            buttonSendFltNum.Size = new Size(80, 30);
            buttonSendFltNum.Text = "Send";
            buttonSendFltNum.Click += buttonSendFltNum_Click;
            // cbFlightPlan
            cbFlightPlan.AutoSize = true;
            cbFlightPlan.Location = new Point(10, 50);
            cbFlightPlan.Name = "cbFlightPlan";
            cbFlightPlan.Text = "Use flight plan";
            cbFlightPlan.CheckedChanged += cbFlightPlan_CheckedChanged;
            // buttonFlightPlan
            buttonFlightPlan.Location = new Point(130, 45);
            buttonFlightPlan.Name = "buttonFlightPlan";
            buttonFlightPlan.Size = new Size(120, 30);
            buttonFlightPlan.Text = "Flight plan";
            buttonFlightPlan.Click += buttonFlightPlan_Click;
            // groupBox6
            groupBox6.Controls.Add(rbLocal);
            groupBox6.Controls.Add(rbZulu);
            groupBox6.Controls.Add(cbChangeTime);
            groupBox6.Controls.Add(dtpDate);
            groupBox6.Controls.Add(dtpTime);
            groupBox6.Location = new Point(10, 304);
            groupBox6.Name = "groupBox6";
            groupBox6.Size = new Size(540, 80);
            groupBox6.Text = "Time";
            // rbLocal
            rbLocal.AutoSize = true;
            rbLocal.Location = new Point(10, 22);
            rbLocal.Name = "rbLocal";
            rbLocal.Text = "Local";
            rbLocal.CheckedChanged += rbLocal_CheckedChanged;
            // rbZulu
            rbZulu.AutoSize = true;
            rbZulu.Location = new Point(10, 50);
            rbZulu.Name = "rbZulu";
            rbZulu.Text = "Zulu";
            rbZulu.CheckedChanged += rbZulu_CheckedChanged;
            // cbChangeTime
            cbChangeTime.AutoSize = true;
            cbChangeTime.Location = new Point(130, 22);
            cbChangeTime.Name = "cbChangeTime";
            cbChangeTime.Text = "Change time";
            cbChangeTime.CheckedChanged += cbChangeTime_CheckedChanged;
            // dtpDate
            dtpDate.Format = DateTimePickerFormat.Short;
            dtpDate.Location = new Point(130, 48);
            dtpDate.Name = "dtpDate";
            dtpDate.Size = new Size(120, 20);
            dtpDate.ValueChanged += dtpDate_ValueChanged;
            // dtpTime
            dtpTime.Format = DateTimePickerFormat.Time;
            dtpTime.ShowUpDown = true;
            dtpTime.Location = new Point(260, 48);
            dtpTime.Name = "dtpTime";
            dtpTime.Size = new Size(100, 20);
            dtpTime.ValueChanged += dtpTime_ValueChanged;
            // groupBox4
            groupBox4.Controls.Add(ibLogBook);
            groupBox4.Controls.Add(ibTimeMachine);
            groupBox4.Controls.Add(cbActivateTM);
            groupBox4.Controls.Add(ibDestinations);
            groupBox4.Controls.Add(buttonGoogleEarth);
            groupBox4.Controls.Add(iBGeLiveView);
            groupBox4.Controls.Add(ibCargo);
            groupBox4.Location = new Point(10, 390);
            groupBox4.Name = "groupBox4";
            groupBox4.Size = new Size(540, 84);
            groupBox4.Text = "Tools";
            // ibLogBook
            ibLogBook.Location = new Point(10, 20);
            ibLogBook.Name = "ibLogBook";
            ibLogBook.Size = new Size(80, 30);
            ibLogBook.Text = "Logbook";
            ibLogBook.Click += ibLogBook_Click;
            // ibTimeMachine
            ibTimeMachine.Location = new Point(96, 20);
            ibTimeMachine.Name = "ibTimeMachine";
            ibTimeMachine.Size = new Size(90, 30);
            ibTimeMachine.Text = "Time machine";
            ibTimeMachine.Click += ibTimeMachine_Click;
            // cbActivateTM
            cbActivateTM.AutoSize = true;
            cbActivateTM.Location = new Point(96, 56);
            cbActivateTM.Name = "cbActivateTM";
            cbActivateTM.Text = "Active";
            cbActivateTM.CheckedChanged += cbActivateTM_CheckedChanged;
            // ibDestinations
            ibDestinations.Location = new Point(192, 20);
            ibDestinations.Name = "ibDestinations";
            ibDestinations.Size = new Size(86, 30);
            ibDestinations.Text = "Destinations";
            ibDestinations.Click += ibDestinations_Click;
            // buttonGoogleEarth
            buttonGoogleEarth.Location = new Point(284, 20);
            buttonGoogleEarth.Name = "buttonGoogleEarth";
            buttonGoogleEarth.Size = new Size(76, 30);
            buttonGoogleEarth.Text = "Earth";
            buttonGoogleEarth.Click += buttonGoogleEarth_Click;
            // iBGeLiveView
            iBGeLiveView.Location = new Point(366, 20);
            iBGeLiveView.Name = "iBGeLiveView";
            iBGeLiveView.Size = new Size(80, 30);
            iBGeLiveView.Text = "Live view";
            iBGeLiveView.Click += iBGeLiveView_Click;
            // ibCargo
            ibCargo.Location = new Point(452, 20);
            ibCargo.Name = "ibCargo";
            ibCargo.Size = new Size(78, 30);
            ibCargo.Text = "Cargo";
            ibCargo.Click += ibCargo_Click;
            // openFileDialog1
            openFileDialog1.FileName = "";
            // MainDialog
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(560, 520);
            Controls.Add(pnlMain);
            Controls.Add(pnlTop);
            Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            FormBorderStyle = FormBorderStyle.None;
            Name = "MainDialog";
            Text = "Where are my aircraft?";
            pnlTop.ResumeLayout(false);
            pnlTop.PerformLayout();
            pnlMain.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}

/*
 * A flat WinForms button with an orange border when enabled and a light grey border when disabled.
 * One handler sets the border colour and width. It runs on every enabled change and is also called
 * whenever BorderWidth is assigned, so a new width shows at once. A click makes the border one
 * pixel thinner, and it stays that way until the handler runs again.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace WhereAreMyAircraft {
    public class IconButton : Button {

        int borderWidth;
        private System.ComponentModel.IContainer components = null;

        public IconButton() {
            InitializeComponent();
            borderWidth = 2;
            this.BackColor = Color.Gainsboro;
            this.FlatStyle = FlatStyle.Flat;
            this.FlatAppearance.BorderColor = ColorTranslator.FromHtml("#FF5A00");
            this.FlatAppearance.BorderSize = 2;
            this.EnabledChanged += IconButton_EnabledChanged;
            this.Click += IconButton_Click;
        }

        private void IconButton_Click(object sender, EventArgs e) {
            // With the default width of 2, a click sets the border to 1. Later clicks leave it at
            // 1 because the size is no longer above 1.
            if ( this.FlatAppearance.BorderSize > 1) this.FlatAppearance.BorderSize = BorderWidth-1;
        }

        private void IconButton_EnabledChanged(object sender, EventArgs e) {
            if (this.Enabled) {
                this.FlatAppearance.BorderColor = ColorTranslator.FromHtml("#FF5A00");
                this.FlatAppearance.BorderSize = BorderWidth;
            } else {
                this.FlatAppearance.BorderColor = Color.LightGray;
                this.FlatAppearance.BorderSize = BorderWidth;
            }
        }
        public int BorderWidth {
            get {
                return borderWidth;
            }
            set {
                borderWidth = value;
                // The handler ignores its arguments, so passing nulls is enough to reapply the
                // colour and the new width, which also undoes any thinning from a click.
                IconButton_EnabledChanged(null, null);  // hack to force update button border
            }
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
        }
        #endregion
    }
}

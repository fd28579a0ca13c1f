/*
 * Lets the user tick several serial ports at once. On load, the names already in the settings'
 * port slots are ticked in a freshly built list of port names. OK writes the ticked names into the
 * slots in list order and clears the rest; Cancel only closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Klantkaart
{
    public class frmMultiport : Form
    {
        #region Windows Form Designer-gegenereerde code

        private void InitializeComponent()
        {
            this.lstPorts = new System.Windows.Forms.CheckedListBox();
            this.btnOk = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            //
            // lstPorts
            //
            this.lstPorts.CheckOnClick = true;
            this.lstPorts.FormattingEnabled = true;
            this.lstPorts.Location = new System.Drawing.Point(12, 12);
            this.lstPorts.Name = "lstPorts";
            this.lstPorts.Size = new System.Drawing.Size(200, 184);
            this.lstPorts.TabIndex = 0;
            //
            // btnOk
            //
            this.btnOk.Location = new System.Drawing.Point(56, 205);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(75, 23);
            this.btnOk.TabIndex = 1;
            this.btnOk.Text = "&Ok";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            //
            // btnCancel
            //
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(137, 205);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "&Annuleren";
            this.btnCancel.UseVisualStyleBackColor = true;
            //
            // frmMultiport
            //
            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(224, 240);
            this.Controls.Add(this.lstPorts);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "frmMultiport";
            this.Text = "Seriële poorten";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.frmMultiport_Load);
            this.ResumeLayout(false);
        }
        #endregion

        private CheckedListBox lstPorts;
        private Button btnOk;
        private Button btnCancel;

        public frmMultiport()
        {
            InitializeComponent();
        }
        private void frmMultiport_Load(object sender, EventArgs e)
        {
            List<string> selected = new List<string>(CSettings.SerialPorts().Split(new string[] { ", " }, StringSplitOptions.RemoveEmptyEntries));
            CSettings.BuildPortNames();
            foreach (string szPort in CSettings.PortNames()) lstPorts.Items.Add(szPort, selected.Contains(szPort));
        }
        private void btnOk_Click(object sender, EventArgs e)
        {
            // Slot i gets the i-th ticked name while i is below both MaxPorts and the ticked
            // count, so two ticked names fill slots 0 and 1 and clear slots 2 through 19.
            for (uint ui = 0; ui < 20; ui++) {
                CSettings.SerialPort(ui, ui < CSettings.MaxPorts && ui < lstPorts.CheckedItems.Count ? lstPorts.CheckedItems[(int)ui].ToString() : "");
            }
            DialogResult = DialogResult.OK;
        }
    }
}

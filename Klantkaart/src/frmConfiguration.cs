using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.IO.Compression;
using System.Net.Mail;
using System.Net.Mime;
using System.Net;
using System.Text.RegularExpressions;

namespace Klantkaart
{
    public class frmConfiguration : Form
    {
        #region Diverse methodes

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        #region Windows Form Designer-gegenereerde code

        private void InitializeComponent()
        {
            this.Tabs = new System.Windows.Forms.TabControl();
            this.TabPage_Configuration = new System.Windows.Forms.TabPage();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.txtProxyServerPassword = new System.Windows.Forms.TextBox();
            this.label9 = new System.Windows.Forms.Label();
            this.txtProxyServerUsername = new System.Windows.Forms.TextBox();
            this.label8 = new System.Windows.Forms.Label();
            this.chkUseProxyServerAuthentication = new System.Windows.Forms.CheckBox();
            this.txtProxyServerPort = new System.Windows.Forms.TextBox();
            this.txtProxyServerAddress = new System.Windows.Forms.TextBox();
            this.label10 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.cmbProxyType = new System.Windows.Forms.ComboBox();
            this.chkUseProxyServer = new System.Windows.Forms.CheckBox();
            this.txtSerialBaud = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.txtEmailServer = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.txtClientEmail = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.txtSupportEmail = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.chkShowPopup = new System.Windows.Forms.CheckBox();
            this.cmbSerialPort = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnOk = new System.Windows.Forms.Button();
            this.TabPage_Support = new System.Windows.Forms.TabPage();
            this.btnMailLog = new System.Windows.Forms.Button();
            this.label11 = new System.Windows.Forms.Label();
            this.lstLogFileContent = new System.Windows.Forms.ListBox();
            this.lstLogFiles = new System.Windows.Forms.ListBox();
            this.label12 = new System.Windows.Forms.Label();
            this.btnOk_Support = new System.Windows.Forms.Button();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.Tabs.SuspendLayout();
            this.TabPage_Configuration.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.TabPage_Support.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            //
            // Tabs
            //
            this.Tabs.Controls.Add(this.TabPage_Configuration);
            this.Tabs.Controls.Add(this.TabPage_Support);
            this.Tabs.Location = new System.Drawing.Point(10, 62);
            this.Tabs.Name = "Tabs";
            this.Tabs.SelectedIndex = 0;
            this.Tabs.Size = new System.Drawing.Size(503, 403);
            this.Tabs.TabIndex = 11;
            //
            // TabPage_Configuration
            //
            this.TabPage_Configuration.Controls.Add(this.groupBox1);
            this.TabPage_Configuration.Controls.Add(this.txtSerialBaud);
            this.TabPage_Configuration.Controls.Add(this.label5);
            this.TabPage_Configuration.Controls.Add(this.txtEmailServer);
            this.TabPage_Configuration.Controls.Add(this.label4);
            this.TabPage_Configuration.Controls.Add(this.txtClientEmail);
            this.TabPage_Configuration.Controls.Add(this.label3);
            this.TabPage_Configuration.Controls.Add(this.txtSupportEmail);
            this.TabPage_Configuration.Controls.Add(this.label2);
            this.TabPage_Configuration.Controls.Add(this.chkShowPopup);
            this.TabPage_Configuration.Controls.Add(this.cmbSerialPort);
            this.TabPage_Configuration.Controls.Add(this.label1);
            this.TabPage_Configuration.Controls.Add(this.btnCancel);
            this.TabPage_Configuration.Controls.Add(this.btnOk);
            this.TabPage_Configuration.Location = new System.Drawing.Point(4, 22);
            this.TabPage_Configuration.Name = "TabPage_Configuration";
            this.TabPage_Configuration.Padding = new System.Windows.Forms.Padding(3);
            this.TabPage_Configuration.Size = new System.Drawing.Size(495, 377);
            this.TabPage_Configuration.TabIndex = 0;
            this.TabPage_Configuration.Text = "Configuratie";
            this.TabPage_Configuration.UseVisualStyleBackColor = true;
            //
            // groupBox1
            //
            this.groupBox1.Controls.Add(this.txtProxyServerPassword);
            this.groupBox1.Controls.Add(this.label9);
            this.groupBox1.Controls.Add(this.txtProxyServerUsername);
            this.groupBox1.Controls.Add(this.label8);
            this.groupBox1.Controls.Add(this.chkUseProxyServerAuthentication);
            this.groupBox1.Controls.Add(this.txtProxyServerPort);
            this.groupBox1.Controls.Add(this.txtProxyServerAddress);
            this.groupBox1.Controls.Add(this.label10);
            this.groupBox1.Controls.Add(this.label7);
            this.groupBox1.Controls.Add(this.label6);
            this.groupBox1.Controls.Add(this.cmbProxyType);
            this.groupBox1.Controls.Add(this.chkUseProxyServer);
            this.groupBox1.Location = new System.Drawing.Point(15, 149);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(456, 182);
            this.groupBox1.TabIndex = 33;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Proxy server";
            //
            // txtProxyServerPassword
            //
            this.txtProxyServerPassword.Location = new System.Drawing.Point(100, 146);
            this.txtProxyServerPassword.Name = "txtProxyServerPassword";
            this.txtProxyServerPassword.PasswordChar = '*';
            this.txtProxyServerPassword.Size = new System.Drawing.Size(350, 20);
            this.txtProxyServerPassword.TabIndex = 9;
            //
            // label9
            //
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(7, 149);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(71, 13);
            this.label9.TabIndex = 8;
            this.label9.Text = "Wachtwoord:";
            //
            // txtProxyServerUsername
            //
            this.txtProxyServerUsername.Location = new System.Drawing.Point(100, 120);
            this.txtProxyServerUsername.Name = "txtProxyServerUsername";
            this.txtProxyServerUsername.Size = new System.Drawing.Size(350, 20);
            this.txtProxyServerUsername.TabIndex = 7;
            //
            // label8
            //
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(7, 123);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(87, 13);
            this.label8.TabIndex = 6;
            this.label8.Text = "Gebruikersnaam:";
            //
            // chkUseProxyServerAuthentication
            //
            this.chkUseProxyServerAuthentication.AutoSize = true;
            this.chkUseProxyServerAuthentication.Location = new System.Drawing.Point(7, 97);
            this.chkUseProxyServerAuthentication.Name = "chkUseProxyServerAuthentication";
            this.chkUseProxyServerAuthentication.Size = new System.Drawing.Size(176, 17);
            this.chkUseProxyServerAuthentication.TabIndex = 5;
            this.chkUseProxyServerAuthentication.Text = "Maak gebruik van authenticatie";
            this.chkUseProxyServerAuthentication.UseVisualStyleBackColor = true;
            this.chkUseProxyServerAuthentication.CheckedChanged += new System.EventHandler(this.chkUseProxyServerAuthentication_CheckedChanged);
            //
            // txtProxyServerPort
            //
            this.txtProxyServerPort.Location = new System.Drawing.Point(100, 71);
            this.txtProxyServerPort.Name = "txtProxyServerPort";
            this.txtProxyServerPort.Size = new System.Drawing.Size(127, 20);
            this.txtProxyServerPort.TabIndex = 4;
            //
            // txtProxyServerAddress
            //
            this.txtProxyServerAddress.Location = new System.Drawing.Point(100, 44);
            this.txtProxyServerAddress.Name = "txtProxyServerAddress";
            this.txtProxyServerAddress.Size = new System.Drawing.Size(350, 20);
            this.txtProxyServerAddress.TabIndex = 3;
            //
            // label10
            //
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(268, 73);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(34, 13);
            this.label10.TabIndex = 2;
            this.label10.Text = "Type:";
            //
            // label7
            //
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(7, 74);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(35, 13);
            this.label7.TabIndex = 2;
            this.label7.Text = "Poort:";
            //
            // label6
            //
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(7, 47);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(37, 13);
            this.label6.TabIndex = 1;
            this.label6.Text = "Adres:";
            //
            // cmbProxyType
            //
            this.cmbProxyType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbProxyType.FormattingEnabled = true;
            this.cmbProxyType.Items.AddRange(new object[] { "Default", "Http", "Socks4", "Socks4a", "Socks5" });
            this.cmbProxyType.Location = new System.Drawing.Point(310, 70);
            this.cmbProxyType.Name = "cmbProxyType";
            this.cmbProxyType.Size = new System.Drawing.Size(140, 21);
            this.cmbProxyType.Sorted = true;
            this.cmbProxyType.TabIndex = 10;
            //
            // chkUseProxyServer
            //
            this.chkUseProxyServer.AutoSize = true;
            this.chkUseProxyServer.Location = new System.Drawing.Point(7, 20);
            this.chkUseProxyServer.Name = "chkUseProxyServer";
            this.chkUseProxyServer.Size = new System.Drawing.Size(193, 17);
            this.chkUseProxyServer.TabIndex = 0;
            this.chkUseProxyServer.Text = "Maak gebruik van een proxy server";
            this.chkUseProxyServer.UseVisualStyleBackColor = true;
            this.chkUseProxyServer.CheckedChanged += new System.EventHandler(this.chkUseProxyServer_CheckedChanged);
            //
            // txtSerialBaud
            //
            this.txtSerialBaud.Location = new System.Drawing.Point(115, 45);
            this.txtSerialBaud.Name = "txtSerialBaud";
            this.txtSerialBaud.Size = new System.Drawing.Size(127, 20);
            this.txtSerialBaud.TabIndex = 32;
            //
            // label5
            //
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(12, 48);
            this.label5.Name = "label5";
            this.label5.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.label5.Size = new System.Drawing.Size(84, 13);
            this.label5.TabIndex = 31;
            this.label5.Text = "Seriële snelheid:";
            //
            // txtEmailServer
            //
            this.txtEmailServer.Location = new System.Drawing.Point(115, 123);
            this.txtEmailServer.Name = "txtEmailServer";
            this.txtEmailServer.Size = new System.Drawing.Size(356, 20);
            this.txtEmailServer.TabIndex = 30;
            //
            // label4
            //
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(12, 126);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(82, 13);
            this.label4.TabIndex = 29;
            this.label4.Text = "Host mailserver:";
            //
            // txtClientEmail
            //
            this.txtClientEmail.Location = new System.Drawing.Point(115, 97);
            this.txtClientEmail.Name = "txtClientEmail";
            this.txtClientEmail.Size = new System.Drawing.Size(356, 20);
            this.txtClientEmail.TabIndex = 28;
            //
            // label3
            //
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(12, 100);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(82, 13);
            this.label3.TabIndex = 27;
            this.label3.Text = "E-mail afzender:";
            //
            // txtSupportEmail
            //
            this.txtSupportEmail.Location = new System.Drawing.Point(115, 71);
            this.txtSupportEmail.Name = "txtSupportEmail";
            this.txtSupportEmail.Size = new System.Drawing.Size(356, 20);
            this.txtSupportEmail.TabIndex = 26;
            //
            // label2
            //
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 74);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(76, 13);
            this.label2.TabIndex = 25;
            this.label2.Text = "E-mail support:";
            //
            // chkShowPopup
            //
            this.chkShowPopup.AutoSize = true;
            this.chkShowPopup.Location = new System.Drawing.Point(253, 19);
            this.chkShowPopup.Name = "chkShowPopup";
            this.chkShowPopup.Size = new System.Drawing.Size(158, 17);
            this.chkShowPopup.TabIndex = 20;
            this.chkShowPopup.Text = "Toon synchronisatie scherm";
            this.chkShowPopup.UseVisualStyleBackColor = true;
            this.chkShowPopup.CheckedChanged += new System.EventHandler(this.chkUseProxyServer_CheckedChanged);
            //
            // cmbSerialPort
            //
            this.cmbSerialPort.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbSerialPort.FormattingEnabled = true;
            this.cmbSerialPort.Location = new System.Drawing.Point(115, 17);
            this.cmbSerialPort.Name = "cmbSerialPort";
            this.cmbSerialPort.Size = new System.Drawing.Size(127, 21);
            this.cmbSerialPort.TabIndex = 24;
            this.cmbSerialPort.SelectedIndexChanged += new System.EventHandler(this.cmbSerialPort_SelectedIndexChanged);
            //
            // label1
            //
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 20);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(69, 13);
            this.label1.TabIndex = 23;
            this.label1.Text = "Seriële poort:";
            //
            // btnCancel
            //
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(315, 337);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 21;
            this.btnCancel.Text = "&Annuleren";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            //
            // btnOk
            //
            this.btnOk.Location = new System.Drawing.Point(396, 337);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(75, 23);
            this.btnOk.TabIndex = 22;
            this.btnOk.Text = "&Ok";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            //
            // TabPage_Support
            //
            this.TabPage_Support.Controls.Add(this.btnMailLog);
            this.TabPage_Support.Controls.Add(this.label11);
            this.TabPage_Support.Controls.Add(this.lstLogFileContent);
            this.TabPage_Support.Controls.Add(this.lstLogFiles);
            this.TabPage_Support.Controls.Add(this.label12);
            this.TabPage_Support.Controls.Add(this.btnOk_Support);
            this.TabPage_Support.Location = new System.Drawing.Point(4, 22);
            this.TabPage_Support.Name = "TabPage_Support";
            this.TabPage_Support.Padding = new System.Windows.Forms.Padding(3);
            this.TabPage_Support.Size = new System.Drawing.Size(495, 377);
            this.TabPage_Support.TabIndex = 1;
            this.TabPage_Support.Text = "Technische ondersteuning";
            this.TabPage_Support.UseVisualStyleBackColor = true;
            //
            // btnMailLog
            //
            this.btnMailLog.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnMailLog.Location = new System.Drawing.Point(284, 337);
            this.btnMailLog.Name = "btnMailLog";
            this.btnMailLog.Size = new System.Drawing.Size(106, 23);
            this.btnMailLog.TabIndex = 20;
            this.btnMailLog.Text = "&E-mail naar support";
            this.btnMailLog.UseVisualStyleBackColor = true;
            this.btnMailLog.Visible = false;
            this.btnMailLog.Click += new System.EventHandler(this.btnMailLog_Click);
            //
            // label11
            //
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point(128, 12);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(73, 13);
            this.label11.TabIndex = 19;
            this.label11.Text = "Inhoud log file";
            //
            // lstLogFileContent
            //
            this.lstLogFileContent.FormattingEnabled = true;
            this.lstLogFileContent.Location = new System.Drawing.Point(131, 28);
            this.lstLogFileContent.Name = "lstLogFileContent";
            this.lstLogFileContent.Size = new System.Drawing.Size(340, 303);
            this.lstLogFileContent.TabIndex = 18;
            //
            // lstLogFiles
            //
            this.lstLogFiles.FormattingEnabled = true;
            this.lstLogFiles.Location = new System.Drawing.Point(19, 28);
            this.lstLogFiles.Name = "lstLogFiles";
            this.lstLogFiles.Size = new System.Drawing.Size(106, 303);
            this.lstLogFiles.TabIndex = 17;
            this.lstLogFiles.SelectedIndexChanged += new System.EventHandler(this.lstLogFiles_SelectedIndexChanged);
            //
            // label12
            //
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point(16, 12);
            this.label12.Name = "label12";
            this.label12.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.label12.Size = new System.Drawing.Size(46, 13);
            this.label12.TabIndex = 16;
            this.label12.Text = "Log files";
            //
            // btnOk_Support
            //
            this.btnOk_Support.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOk_Support.Location = new System.Drawing.Point(396, 337);
            this.btnOk_Support.Name = "btnOk_Support";
            this.btnOk_Support.Size = new System.Drawing.Size(75, 23);
            this.btnOk_Support.TabIndex = 15;
            this.btnOk_Support.Text = "&Ok";
            this.btnOk_Support.UseVisualStyleBackColor = true;
            this.btnOk_Support.Click += new System.EventHandler(this.btnOk_Click);
            //
            // pictureBox1
            //
            this.pictureBox1.Image = global::Klantkaart.Properties.Resources.Klantkaart_Logo;
            this.pictureBox1.Location = new System.Drawing.Point(377, 2);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(132, 78);
            this.pictureBox1.TabIndex = 34;
            this.pictureBox1.TabStop = false;
            //
            // frmConfiguration
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(523, 468);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.Tabs);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Icon = global::Klantkaart.Properties.Resources.klantkaart;
            this.Name = "frmConfiguration";
            this.Text = "Klantkaart";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.LoadTabsContent);
            this.Tabs.ResumeLayout(false);
            this.TabPage_Configuration.ResumeLayout(false);
            this.TabPage_Configuration.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.TabPage_Support.ResumeLayout(false);
            this.TabPage_Support.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion

        #region Private frmConfiguration-onderdelen

        private System.ComponentModel.IContainer components = null;
        private TabControl Tabs;
        private TabPage TabPage_Configuration;
        private GroupBox groupBox1;
        private TextBox txtProxyServerPassword;
        private Label label9;
        private TextBox txtProxyServerUsername;
        private Label label8;
        private CheckBox chkUseProxyServerAuthentication;
        private TextBox txtProxyServerPort;
        private TextBox txtProxyServerAddress;
        private Label label10;
        private Label label7;
        private Label label6;
        private ComboBox cmbProxyType;
        private CheckBox chkUseProxyServer;
        private TextBox txtSerialBaud;
        private Label label5;
        private TextBox txtEmailServer;
        private Label label4;
        private TextBox txtClientEmail;
        private Label label3;
        private TextBox txtSupportEmail;
        private Label label2;
        private CheckBox chkShowPopup;
        private ComboBox cmbSerialPort;
        private Label label1;
        private Button btnCancel;
        private Button btnOk;
        private Button btnMailLog;
        private Label label11;
        private ListBox lstLogFileContent;
        private ListBox lstLogFiles;
        private Label label12;
        private Button btnOk_Support;
        private PictureBox pictureBox1;
        private TabPage TabPage_Support;

        private bool m_bLoaded;
        private string CurrentFileName {
            // Null when no log file is selected; otherwise the file's path under the LOG folder of
            // the startup directory.
            get { return lstLogFiles.SelectedItem == null ? null : String.Format("{0}\\LOG\\{1}", Application.StartupPath, lstLogFiles.SelectedItem.ToString()); }
        }
        #endregion

        public frmConfiguration()
        {
            InitializeComponent();
        }
        private void btnOk_Click(object sender, EventArgs e)
        {
            if(cmbSerialPort.SelectedItem == null) {
                MessageBox.Show("Een seriële poort kiezen a.u.b.");
                return;
            }
            string szPorts = cmbSerialPort.SelectedItem.ToString();
            CSettings.ShowPopup = chkShowPopup.Checked;
            // This text must match the first item added in Configuration_Load.
            CSettings.AutoDetect = szPorts == "Auto Detect";
            // Only single-port mode writes the chosen name here; in multi-port mode the item is
            // "Select Ports" or the saved list text.
            if (CSettings.MaxPorts == 1) CSettings.SerialPort(0, szPorts);
            CSettings.SupportEmail = txtSupportEmail.Text;
            CSettings.ClientEmail = txtClientEmail.Text;
            CSettings.EmailServer = txtEmailServer.Text;
            int nValue;
            // Text that does not parse falls back to 9600 baud; an unparsable proxy port below
            // becomes 0.
            CSettings.SerialBaud = int.TryParse(txtSerialBaud.Text, out nValue) ? nValue : 9600;
            CSettings.UseProxyServer = chkUseProxyServer.Checked;
            CSettings.ProxyType = cmbProxyType.Text;
            CSettings.ProxyServerAddress = txtProxyServerAddress.Text;
            CSettings.ProxyServerPort = int.TryParse(txtProxyServerPort.Text, out nValue) ? nValue : 0;
            CSettings.UseProxyAuthentication = chkUseProxyServerAuthentication.Checked;
            CSettings.ProxyServerUsername = txtProxyServerUsername.Text;
            CSettings.ProxyServerPassword = txtProxyServerPassword.Text;
            // The form stays open when saving fails.
            if (CSettings.Save()) Close();
        }
        private void btnCancel_Click(object sender, EventArgs e)
        {
            Close();
        }
        private void chkUseProxyServer_CheckedChanged(object sender, EventArgs e)
        {
            EnableProxyFields();
        }
        private void chkUseProxyServerAuthentication_CheckedChanged(object sender, EventArgs e)
        {
            EnableProxyFields();
        }
        private void EnableProxyFields()
        {
            // Fields are made read-only, not cleared, so their values are kept and saved either
            // way.
            txtProxyServerAddress.ReadOnly = !chkUseProxyServer.Checked;
            txtProxyServerPort.ReadOnly = !chkUseProxyServer.Checked;
            cmbProxyType.Enabled = chkUseProxyServer.Checked;
            chkUseProxyServerAuthentication.Enabled = chkUseProxyServer.Checked;
            // Credentials can be edited only when both the proxy and authentication boxes are
            // checked.
            txtProxyServerUsername.ReadOnly = !chkUseProxyServer.Checked || !chkUseProxyServerAuthentication.Checked;
            txtProxyServerPassword.ReadOnly = !chkUseProxyServer.Checked || !chkUseProxyServerAuthentication.Checked;
        }
        private void cmbSerialPort_SelectedIndexChanged(object sender, EventArgs e)
        {
            // m_bLoaded stays false until Configuration_Load has picked the initial item; before
            // that, a selection change is not treated as a user choice.
            if(m_bLoaded && cmbSerialPort.SelectedItem != null) {
                string szPorts = cmbSerialPort.SelectedItem.ToString();
                if(szPorts == "Select Ports") {
                    frmMultiport frmMulti = new frmMultiport();
                    frmMulti.StartPosition = FormStartPosition.CenterParent;
                    frmMulti.ShowDialog(this);
                    string szSelected = CSettings.SerialPorts();
                    if (szSelected == "") {
                        // Index 2 holds the saved port list after "Auto Detect" and "Select
                        // Ports", so a count of 3 means that entry exists; an empty list removes
                        // it.
                        if(cmbSerialPort.Items.Count == 3) cmbSerialPort.Items.RemoveAt(2);
                    } else {
                        if(cmbSerialPort.Items.Count == 3) cmbSerialPort.Items[2] = szSelected;
                        else cmbSerialPort.Items.Add(szSelected);
                        // Selecting the list entry raises this handler again, but it no longer
                        // equals "Select Ports", so the dialog does not reopen.
                        cmbSerialPort.SelectedIndex = 2;
                    }
                }
            }
        }
        private void LoadTabsContent(object sender, EventArgs e)
        {
            Configuration_Load();
            Support_Load();
        }
        private void Configuration_Load()
        {
            cmbSerialPort.Items.Clear();
            cmbSerialPort.Items.Add("Auto Detect");
            if (CSettings.MaxPorts == 1) {
                string[] Ports = System.IO.Ports.SerialPort.GetPortNames();
                // Keeps the leading non-digits and the first run of digits and drops the rest,
                // e.g. "COM12abc" becomes "COM12"; a saved port name must be in this form to be
                // selected.
                for (int n = 0; n < Ports.Length; n++) cmbSerialPort.Items.Add(System.Text.RegularExpressions.Regex.Replace(Ports[n], @"(\D*[0-9]+).*", "$1"));
                cmbSerialPort.SelectedItem = CSettings.AutoDetect ? "Auto Detect" : CSettings.SerialPort(0);
            } else {
                string szPorts = CSettings.SerialPorts();
                cmbSerialPort.Items.Add("Select Ports");
                if (szPorts != "") cmbSerialPort.Items.Add(szPorts);
                if (CSettings.AutoDetect) {
                    cmbSerialPort.SelectedIndex = 0;
                } else if (szPorts == "") {
                    // Index 1 is "Select Ports" when no list is saved; m_bLoaded is still false,
                    // so no dialog opens.
                    cmbSerialPort.SelectedIndex = 1;
                } else {
                    cmbSerialPort.SelectedIndex = 2;
                }
            }
            // Set only after the port list and its selection are filled, so the selection made
            // during loading does not open the multi-port dialog in
            // cmbSerialPort_SelectedIndexChanged.
            m_bLoaded = true;
            chkShowPopup.Checked = CSettings.ShowPopup;
            txtSerialBaud.Text = CSettings.SerialBaud.ToString();
            txtSupportEmail.Text = CSettings.SupportEmail;
            txtClientEmail.Text = CSettings.ClientEmail;
            txtEmailServer.Text = CSettings.EmailServer;
            chkUseProxyServer.Checked = CSettings.UseProxyServer;
            cmbProxyType.Text = CSettings.ProxyType;
            txtProxyServerAddress.Text = CSettings.ProxyServerAddress;
            txtProxyServerPort.Text = CSettings.ProxyServerPort.ToString();
            chkUseProxyServerAuthentication.Checked = CSettings.UseProxyAuthentication;
            txtProxyServerUsername.Text = CSettings.ProxyServerUsername;
            txtProxyServerPassword.Text = CSettings.ProxyServerPassword;
            // Called directly because setting Checked to its current value does not raise
            // CheckedChanged.
            EnableProxyFields();
        }
        private void Support_Load()
        {
            DirectoryInfo dirInfo = new DirectoryInfo(String.Format("{0}\\LOG", Application.StartupPath));
            FileInfo[] Files = dirInfo.GetFiles("LG*.LOG");
            foreach (FileInfo fileItem in Files) lstLogFiles.Items.Add(fileItem.Name);
            // Based on the saved settings, not on the text boxes, so edits show up only when the
            // form is opened again.
            btnMailLog.Visible = !String.IsNullOrEmpty(CSettings.SupportEmail) && 
                                 !String.IsNullOrEmpty(CSettings.ClientEmail) &&
                                 !String.IsNullOrEmpty(CSettings.EmailServer);
        }
        private void lstLogFiles_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!String.IsNullOrEmpty(CurrentFileName)) {
                // FileShare.ReadWrite lets a log be read while another handle still has it open
                // for writing.
                StreamReader stream = new StreamReader(new FileStream(CurrentFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                lstLogFileContent.Items.Clear();
                for (string szLine; (szLine = stream.ReadLine()) != null; ) lstLogFileContent.Items.Add(szLine);
                stream.Close();
            }
        }
        private void btnMailLog_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("Verstuur log files naar support?", "Email log files", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try {
                MailMessage mail = new MailMessage(CSettings.ClientEmail, CSettings.SupportEmail, "Klantkaart log bestanden", "Hierbij de log bestanden");
                String szFileName = String.Format("{0}\\LOG\\LOG.GZ", Application.StartupPath);
                FileStream zipStream = new FileStream(szFileName, FileMode.Create, FileAccess.Write);
                // leaveOpen is true, so zipStream must be closed separately, and gzipStream must
                // be closed first so the compressed data is complete in the file.
                GZipStream gzipStream = new GZipStream(zipStream, CompressionMode.Compress, true);
                StreamWriter writer = new StreamWriter(gzipStream);
                DirectoryInfo dirInfo = new DirectoryInfo(String.Format("{0}\\LOG", Application.StartupPath));
                FileInfo[] Files = dirInfo.GetFiles("LG*.LOG");
                foreach (FileInfo fileItem in Files) {
                    // Each log is written after its file name and followed by a separator line,
                    // all into one compressed text stream.
                    writer.WriteLine(fileItem.Name);
                    StreamReader stream = new StreamReader(new FileStream(fileItem.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                    for (string szLine; (szLine = stream.ReadLine()) != null; ) writer.WriteLine(szLine);
                    stream.Close();
                    writer.WriteLine("----------------------------------------------------------------------------------------------------");
                }
                writer.Flush();
                gzipStream.Close();
                // The file is closed before Attachment opens it by name.
                zipStream.Close();
                Attachment data = new Attachment(szFileName);
                ContentDisposition disposition = data.ContentDisposition;
                disposition.CreationDate = System.IO.File.GetCreationTime(szFileName);
                disposition.ModificationDate = System.IO.File.GetLastWriteTime(szFileName);
                disposition.ReadDate = System.IO.File.GetLastAccessTime(szFileName);
                mail.Attachments.Add(data);
                SmtpClient client = new SmtpClient(CSettings.EmailServer);
                // Signs in to the mail server as the current Windows user.
                client.Credentials = CredentialCache.DefaultNetworkCredentials;
                try {
                    client.Send(mail);
                } finally {
                    // Releases the attachment's handle on LOG.GZ whether or not sending succeeded.
                    data.Dispose();
                }
                MessageBox.Show("The log files are emailed.");
            } catch(Exception ex) {
                MessageBox.Show(String.Format("Error in email log files: {0}", ex.ToString()));
            }
            // Reached after both success and failure.
            Close();
        }
    }
}

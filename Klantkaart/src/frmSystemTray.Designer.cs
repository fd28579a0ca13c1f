namespace Klantkaart
{
	partial class frmSystemTray
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.serialPort1 = new System.IO.Ports.SerialPort(this.components);
			this.SystemTrayIcon = new System.Windows.Forms.NotifyIcon(this.components);
			this.SystemTrayContextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.configuratieToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.afsluitenToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.releasePortShortlyToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.timerFade = new System.Windows.Forms.Timer(this.components);
			this.timerLogRotate = new System.Windows.Forms.Timer(this.components);
			this.SystemTrayContextMenu.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
			this.SuspendLayout();
			// 
			// serialPort1
			// 
			this.serialPort1.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(this.serialPort1_DataReceived);
			// 
			// SystemTrayIcon
			// 
			this.SystemTrayIcon.ContextMenuStrip = this.SystemTrayContextMenu;
			this.SystemTrayIcon.Icon = Properties.Resources.klantkaart;
			this.SystemTrayIcon.Text = "Klantkaart";
			this.SystemTrayIcon.Visible = true;
			this.SystemTrayIcon.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.SystemTrayIcon_MouseDoubleClick);
			// 
			// SystemTrayContextMenu
			// 
			this.SystemTrayContextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.configuratieToolStripMenuItem,
			this.releasePortShortlyToolStripMenuItem,
			this.toolStripSeparator1,
			this.afsluitenToolStripMenuItem});
			this.SystemTrayContextMenu.Name = "SystemTrayContextMenu";
			this.SystemTrayContextMenu.Size = new System.Drawing.Size(151, 54);
			// 
			// configuratieToolStripMenuItem
			// 
			this.configuratieToolStripMenuItem.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
			this.configuratieToolStripMenuItem.Name = "configuratieToolStripMenuItem";
			this.configuratieToolStripMenuItem.Size = new System.Drawing.Size(150, 22);
			this.configuratieToolStripMenuItem.Text = "&Instellingen...";
			this.configuratieToolStripMenuItem.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.configuratieToolStripMenuItem.Click += new System.EventHandler(this.configuratieToolStripMenuItem_Click);
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new System.Drawing.Size(147, 6);
			// 
			// afsluitenToolStripMenuItem
			// 
			this.afsluitenToolStripMenuItem.Name = "afsluitenToolStripMenuItem";
			this.afsluitenToolStripMenuItem.Size = new System.Drawing.Size(150, 22);
			this.afsluitenToolStripMenuItem.Text = "&Close";
			this.afsluitenToolStripMenuItem.Click += new System.EventHandler(this.afsluitenToolStripMenuItem_Click);
			// 
			// releasePortShortlyToolStripMenuItem
			// 
			this.releasePortShortlyToolStripMenuItem.Name = "releasePortShortlyToolStripMenuItem";
			this.releasePortShortlyToolStripMenuItem.Size = new System.Drawing.Size(217, 22);
			this.releasePortShortlyToolStripMenuItem.Text = "Poort kort &vrijgeven";
			this.releasePortShortlyToolStripMenuItem.Click += new System.EventHandler(this.releasePortShortlyToolStripMenuItem_Click);
			// 
			// timer1
			// 
			this.timer1.Interval = 1000;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// pictureBox1
			// 
			this.pictureBox1.Image = Properties.Resources.Popup_Connected;
			this.pictureBox1.Location = new System.Drawing.Point(0, 0);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(344, 160);
			this.pictureBox1.TabIndex = 1;
			this.pictureBox1.TabStop = false;
			// 
			// timerFade
			// 
			this.timerFade.Interval = 50;
			this.timerFade.Tick += new System.EventHandler(this.timerFade_Tick);
			// 
			// timerLogRotate
			// 
			this.timerLogRotate.Enabled = true;
			this.timerLogRotate.Interval = 86400000;
			this.timerLogRotate.Tick += new System.EventHandler(this.LogRotate_Tick);
			// 
			// frmSystemTray
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.White;
			this.ClientSize = new System.Drawing.Size(346, 160);
			this.Controls.Add(this.pictureBox1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Icon = Properties.Resources.klantkaart;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "frmSystemTray";
			this.Opacity = 0D;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Klantkaart";
			this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmSystemTray_FormClosing);
			this.Load += new System.EventHandler(this.frmSystemTray_Load);
			this.SystemTrayContextMenu.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
			this.ResumeLayout(false);
		}

		#endregion

		private System.IO.Ports.SerialPort serialPort1;
		private System.Windows.Forms.NotifyIcon SystemTrayIcon;
		private System.Windows.Forms.ContextMenuStrip SystemTrayContextMenu;
		private System.Windows.Forms.ToolStripMenuItem configuratieToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
		private System.Windows.Forms.ToolStripMenuItem afsluitenToolStripMenuItem;
		private System.Windows.Forms.Timer timer1;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.Timer timerFade;
		private System.Windows.Forms.Timer timerLogRotate;
		private System.Windows.Forms.ToolStripMenuItem releasePortShortlyToolStripMenuItem;
	}
}

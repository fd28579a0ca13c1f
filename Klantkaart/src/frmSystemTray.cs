using System;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.IO.Ports;
using System.IO.Pipes;
using System.Security.Principal;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;


namespace Klantkaart
{
    public partial class frmSystemTray : Form
	{
		protected bool m_bHidden = true;
		protected frmConfiguration m_frmConfig;
		protected CPPP m_ppp;
		protected int m_iSearchStep;
		protected bool m_bBalloonShowed;
		protected int m_iOpacity;
		uint m_iMaxFixer = 0;
		uint m_iCurrentFixer = 0;
		pppIOState m_state;
		/// <summary>
		/// One SerialPortFixer per candidate port; every loop over the ports assumes exactly 20
		/// slots, indices 0 to 19.
		/// </summary>
		private SerialPortFixer[] Fixers = new SerialPortFixer[20];
		static System.Threading.Thread m_namedPipeServer = null;
		/// <summary>
		/// Static copy of the form so the pipe thread can reach the tray icon without its own
		/// reference.
		/// </summary>
		static frmSystemTray m_this = null;
		public string SerialPort
		{
			get
			{
				return serialPort1.PortName;
			}
			set
			{
				// Only when setting the first port are serialPort1 and all fixers closed; later
				// ports in the same pass keep earlier ones open.
				if(m_iCurrentFixer == 0)
				{
					try
					{
						// Poort sluiten en terug vrijgeven
						serialPort1.Close();
						for(uint ui = 0; ui < 20; ui++)
						{
							Fixers[ui].Close();
						}
					}
					catch(Exception)
					{
						// Poort al gesloten
					}
				}
				if(!string.IsNullOrEmpty(value))
				{
					if(m_iCurrentFixer == 0)
					{
						// Poort instellen (alleen voor Fixer 0)
						serialPort1.PortName = value;
					}
					// Gekozen poort openen
					try
					{
						// Opens the port in the slot chosen by m_iCurrentFixer; callers must set
						// that index before assigning this property.
						Fixers[m_iCurrentFixer].Open(value);
						if(m_ppp.m_ioStateChanged != null) m_ppp.m_ioStateChanged(pppIOState.PPP_IO_STATE_DISCONNECTED);
					}
					catch(Exception)
					{
						if(CSettings.AutoDetect)
						{
							// Poort uit instellingen niet te openen, verder zoeken
							timer1.Start();
						}
						else if(m_ppp.m_ioStateChanged != null) m_ppp.m_ioStateChanged(pppIOState.PPP_IO_STATE_NO_PORT);
					}
				}
				else
				{
					if(CSettings.AutoDetect)
					{
						// Niet te vinden verder proberen
						timer1.Start();
						// Runs the search once right away instead of waiting a full timer
						// interval.
						timer1_Tick(this, null);
					}
				}
			}
		}
		public int SerialBaud
		{
			get
			{
				return serialPort1.BaudRate;
			}
			set
			{
				// Alle poorten om de lijst af te gaan
				for(uint ui = 0; ui < 20; ui++)
				{
					// Remember whether the port was open, because it has to be closed to change
					// the baud rate and is reopened afterwards.
					bool open = Fixers[ui].IsOpen;
					// serialPort1 likewise, when it holds the connection
					bool mainOpen = ui == 0 && serialPort1.IsOpen;
					try
					{
						if(ui == 0)
						{
							// Serial port 0 is ook de fixer port
							serialPort1.Close();
						}
						Fixers[ui].Close();
					}
					catch(Exception)
					{
						// Fout bij sluiten negeren
					}
					if(ui == 0)
					{
						// Fixer op poort 0 komt overeen met serialPort1
						// en die moet zelf geconfigureerd worden
						serialPort1.BaudRate = value;
						if(mainOpen) serialPort1.Open();
					}
					Fixers[ui].BaudRate((uint)value);
					if(open)
					{
						// Als poort al open was dan terug openen
						Fixers[ui].Open("");
					}
				}
			}
		}
		public frmSystemTray()
		{
			System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			InitializeComponent();

			m_ppp = new CPPP(this);


			// Subscribe to event
			m_ppp.m_serialOut += new CPPP.SerialOut(SendData);
			m_ppp.m_ioStateChanged += ChangeIcon;

			// Fixers aanmaken
			for(uint ui = 0; ui < 20; ui++)
			{
				// Each fixer gets its own index, which it reports back through ReceivedBytes.
				Fixers[ui] = new SerialPortFixer(ui, this);
			}

			m_this = this;

			m_namedPipeServer = new System.Threading.Thread(namedPipeServer);
			// Background thread that answers a second copy of the program; it runs until the field
			// is set to null on exit, and does not keep the process alive when the form closes otherwise.
			m_namedPipeServer.IsBackground = true;
			m_namedPipeServer.Start();
		}
		private void namedPipeServer(object data)
		{
			while(m_namedPipeServer != null)
			{
				// Wachten op een tweede instantie
				NamedPipeServerStream pipeServer = new NamedPipeServerStream("Klantkaart_Pipe", PipeDirection.InOut, 1);
				// Blocks until a client connects, either a second copy of the program or the exit
				// code releasing the thread.
				pipeServer.WaitForConnection();
				pipeServer.Close();
				if(m_this != null)
				{
					// Hiding and showing the icon again before the balloon is the same sequence
					// ShowConnectedBalloon uses.
					m_this.SystemTrayIcon.Visible = false;
					m_this.SystemTrayIcon.BalloonTipText = "Is reeds actief";
					m_this.SystemTrayIcon.Visible = true;
					m_this.SystemTrayIcon.ShowBalloonTip(1000);
				}
			}
		}

		// Receiving charater info outside of this class and thread context
		public void ReceivedBytes(uint iFixerID)
		{
			// The index must be no higher than m_iMaxFixer.
			if(iFixerID <= m_iMaxFixer && iFixerID <= 20)
			{
				// Only the first port that receives data while serialPort1 is closed becomes the
				// main port; the fixers' threads check and take it over one at a time.
				lock(Fixers)
				{
					if(!serialPort1.IsOpen)
					{
						// Poort waarop data binnenkomt overnemen als hoofdpoort
						try
						{
							m_iCurrentFixer = iFixerID;
							// The fixer releases the port before serialPort1 opens it, since a serial
							// port can only be open once.
							Fixers[m_iCurrentFixer].Close();
							serialPort1.PortName = Fixers[m_iCurrentFixer].PortName;
							serialPort1.Open();
						}
						catch
						{
							// Hoofdpoort niet te openen: de fixer houdt de poort weer vast
							try { Fixers[m_iCurrentFixer].Open(""); } catch{}
						}
					}
				}
			}
		}
		private void serialPort1_DataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			// Alles uit lezen
			byte[] buffer = new byte[serialPort1.BytesToRead];
			Array.Resize(ref buffer, serialPort1.Read(buffer, 0, buffer.Length));
			// The list is presized with whatever has arrived since the read; AddRange adds the
			// bytes that were read.
			List<byte> list = new List<byte>(serialPort1.BytesToRead);
			list.AddRange(buffer);
			m_ppp.SerialIn(list);
		}
		protected bool SendData(List<byte> dataout)
		{
			serialPort1.Write(dataout.ToArray(), 0, dataout.Count);
			return true;
		}

		// Set window to be visible or not
		private delegate void SetModeCallback(pppIOState state);
		protected void SetWindowMode(pppIOState state)
		{
			if (InvokeRequired)
			{
				// Create a new instance of SetModeCallback
				SetModeCallback d = new SetModeCallback(SetWindowMode);
				// Called from the serial event thread, so the form is updated on the UI thread; without
				// waiting for it, as the UI thread may be waiting for this thread while closing the port.
				BeginInvoke(d, new object[] { state });
			}
			else
			{
				// Venster alleen tonen bij meldingen als dit ingesteld is
				bool hide = true;
				switch(state)
				{
				case pppIOState.PPP_IO_STATE_WRITING_NOTIFY:
				case pppIOState.PPP_IO_STATE_READING_NOTIFY:
				case pppIOState.PPP_IO_STATE_WRITING_REPRINT_NOTIFY:
					// Only these notify states can show the popup, and only when ShowPopup is on;
					// all other states hide it.
					hide = !CSettings.ShowPopup;
					break;
				default:
					break;
				}
				if(m_bHidden != hide)
				{
					if(!hide)
					{
						// TopMost, Show en WindowState in deze volgorde
						this.TopMost = true;
						this.Show();
						this.WindowState = FormWindowState.Normal;
						this.TopMost = false;
					}
					m_bHidden = hide;
					// The fade timer handles both fading in and fading out; hiding the window
					// happens there once opacity reaches 0.
					timerFade.Start();
				}
			}
		}
		// Update icon based on the terminal connection
		protected void ChangeIcon(pppIOState state)
		{
			SetWindowMode(state);
			m_state = state;
			switch(state)
			{
			case pppIOState.PPP_IO_STATE_DISCONNECTED:
				SystemTrayIcon.Icon = Properties.Resources.klantkaart;
				break;
			case pppIOState.PPP_IO_STATE_IDLE:
			case pppIOState.PPP_IO_STATE_READING:
			case pppIOState.PPP_IO_STATE_SENDING:
				SystemTrayIcon.Icon = Properties.Resources.klantkaart_active;
				break;
			}
		}
		private void ShowConnectedBalloon()
		{
			// The balloon is shown only once per run, and only when the state is at or past
			// DISCONNECTED in enum order.
			if(!m_bBalloonShowed && m_state >= pppIOState.PPP_IO_STATE_DISCONNECTED)
			{
				SystemTrayIcon.Visible = false;
				SystemTrayIcon.BalloonTipText = SystemTrayIcon.Text; // set balloon tip text
				SystemTrayIcon.Visible = true; // show the NotifyIcon if it is not already visible.
				SystemTrayIcon.ShowBalloonTip(1000); // show balloontip for one second.
				m_bBalloonShowed = true;
			}
		}

		// Form events
		private void frmSystemTray_Load(object sender, EventArgs e)
		{
			// Serial port
			CSettings.SystemTrayForm = this;
			if(CSettings.AutoDetect)
			{
				timer1.Start();
			}
			else
			{
				// Ingestelde poorten openen
				for(m_iCurrentFixer = 0; m_iCurrentFixer < CSettings.MaxPorts; m_iCurrentFixer++)
				{
					m_iMaxFixer++;
					SerialPort = CSettings.SerialPort(m_iCurrentFixer);
				}
			}
			// System tray
			ControlBox=false;
			this.WindowState = FormWindowState.Normal;
			this.Hide();
			m_bHidden = true;
			SystemTrayIcon.BalloonTipIcon = ToolTipIcon.Info;
			SystemTrayIcon.BalloonTipTitle = "Klantkaart";
			SystemTrayIcon.BalloonTipText = "Applicatie gestart.\nZoeken naar een terminal ...";
			SystemTrayIcon.ShowBalloonTip(1000);
		}
		private void frmSystemTray_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Closing is refused while the popup is visible.
			e.Cancel = !m_bHidden;
		}

		// System tray icon / menu events
		private void SystemTrayIcon_MouseDoubleClick(object sender, MouseEventArgs e)
		{
			// Configuratie openen
			ConfigShow();
		}
		private void configuratieToolStripMenuItem_Click(object sender, EventArgs e)
		{
			ConfigShow();
		}
		private void ConfigShow()
		{
			// Configuratie openen
			m_frmConfig = new frmConfiguration();
			m_frmConfig.ShowDialog();
			m_frmConfig.Dispose();
			m_frmConfig = null;
			if(CSettings.AutoDetect)
			{
				// Opnieuw zoeken
				timer1.Start();
			}
			else
			{
				// Openen en opslaan poorten
				m_iMaxFixer = 0;
				for(m_iCurrentFixer = 0; m_iCurrentFixer < CSettings.MaxPorts; m_iCurrentFixer++)
				{
					m_iMaxFixer++;
					SerialPort = CSettings.SerialPort(m_iCurrentFixer);
				}
				ShowConnectedBalloon();
			}
		}
		private void afsluitenToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// Als de configuratie open is afsluiten niet toelaten
			if(m_frmConfig != null)
			{
				m_frmConfig.Focus();
				return;
			}
			// Afsluiten
			if(MessageBox.Show("Service stoppen?", "Close", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
			{
				// Wijze van afsluiten gewoon abort gebruiken
				m_namedPipeServer.Abort();
				m_namedPipeServer = null;

				// Wachtende named pipe vrijgeven
				NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", "Klantkaart_Pipe",
				                                                             PipeDirection.InOut, PipeOptions.None,
				                                                             TokenImpersonationLevel.Impersonation);
				pipeClient.Connect();
				System.Threading.Thread.Sleep(100);
				pipeClient.Close();

				// Opruimen van poorten
				try 
				{
					// Sluit hoofd poort
					serialPort1.Close();
					// Sluit openstaande alternatieve poorten
					for(uint ui = 0; ui < 20; ui++)
					{
						Fixers[ui].Close();
					}
				}
				catch{}
				Close();
			}
		}

		// Messages to form from controls
		protected override void WndProc(ref Message m)
		{
			const int WM_DEVICECHANGE     = 0x0219;

			// Apparaten gewijzigd terwijl er geen verbinding is:
			// poorten sluiten en opnieuw laten zoeken
			if(m.Msg == WM_DEVICECHANGE && m.WParam == (IntPtr)7 && !m_ppp.IsConnected)
			{
				timer1.Stop();
				// Poorten sluiten
				try 
				{
					// Sluit huidige poort
					serialPort1.Close();
					// Sluit openstaande alternatieve poorten
					for(uint ui = 0; ui < 20; ui++)
					{
						Fixers[ui].Close();
					}
				}
				catch(Exception)
				{
					// Fout bij sluiten negeren
				}
				// Dan de timer weer starten
				timer1.Start();
			}
			// Leave rest to the base window
			base.WndProc(ref m);
		}


		// Other events
		private void timer1_Tick(object sender, EventArgs e)
		{
			// While a port release delay runs, each tick counts down by one and the search is
			// skipped.
			if(m_ppp.m_iDelayPort > 0)
			{
				m_ppp.m_iDelayPort--;
				if(m_ppp.m_ioStateChanged != null) m_ppp.m_ioStateChanged(m_ppp.m_iDelayPort > 0 ? pppIOState.PPP_IO_STATE_DELAY_PORT : pppIOState.PPP_IO_STATE_DISCONNECTED);
				return;
			}
			if(serialPort1.IsOpen)
			{
				// Eerst of er wel een poort open is
				try
				{
					serialPort1.Close();
				}
				catch(Exception){}
			}
			// Alle poorten om de lijst af te gaan
			for(uint ui = 0; ui < 20; ui++)
			{
				if(Fixers[ui].IsOpen)
				{
					// Eerst of er wel een poort open is
					try
					{
						Fixers[ui].Close();
					}
					catch{}
				}
			}
			if(CSettings.AutoDetect)
			{
				// Zoek op welke poort een kaartlezer zit
				if(m_ppp.m_ioStateChanged != null) m_ppp.m_ioStateChanged(pppIOState.PPP_IO_STATE_SEARCHING);
				CSettings.BuildPortNames();
				string[] ports = System.IO.Ports.SerialPort.GetPortNames();
				for (int i = 0; i < ports.Length; i++)
				{
					// Keeps the leading non-digits and the first group of digits of each port name
					// and drops anything after them.
					ports[i] = Regex.Replace(ports[i], @"(\D*[0-9]+).*", "$1");
				}
				// Openen en opslaan poorten
				// Alleen de vrije poorten opstarten
				m_iMaxFixer = 0;
				foreach(string s in ports)
				{
					foreach (string portName in CSettings.PortNames())
					{
						if(s == portName)
						{
							try
							{
								// The slot is claimed before Open; if opening fails, the decrement
								// hands it back.
								m_iCurrentFixer = m_iMaxFixer++;
								Fixers[m_iCurrentFixer].Open(s);
								CSettings.SerialPort(m_iCurrentFixer, s);
								timer1.Stop();
								if(m_ppp.m_ioStateChanged != null) m_ppp.m_ioStateChanged(pppIOState.PPP_IO_STATE_DISCONNECTED);
							}
							catch (Exception)
							{
								// Poort negeren en verder
								m_iMaxFixer--;
							}
							// Stop once MaxPorts ports are open; otherwise the timer keeps trying
							// when no port was found.
							if(m_iMaxFixer >= CSettings.MaxPorts)
							{
								ShowConnectedBalloon();
								// Klaar
								return;
							}
						}
					}
				}
			}
			else
			{
				// Openen en opslaan poorten
				// Alle poorten openen
				m_iMaxFixer = 0;
				for(uint ui = 0; ui < CSettings.MaxPorts; ui++)
				{
					if(CSettings.SerialPort(ui) != "")
					{
						m_iCurrentFixer = m_iMaxFixer++;
						try
						{
							Fixers[m_iCurrentFixer].Open(CSettings.SerialPort(ui));
							if(ui == 0)
							{
								// Primaire poort ook instellen
								serialPort1.PortName = CSettings.SerialPort(ui);
							}
						}
						catch (Exception)
						{
							// Poort en melding negeren, andere correcte poort
							// wordt gebruikt
							m_iMaxFixer--;
						}
					}
				}
				// Zoeken stoppen
				timer1.Stop();
				// NO_PORT is reported only when none of the configured ports could be opened.
				if(m_ppp.m_ioStateChanged != null) m_ppp.m_ioStateChanged(m_iMaxFixer > 0 ? pppIOState.PPP_IO_STATE_DISCONNECTED : pppIOState.PPP_IO_STATE_NO_PORT);
			}
			// Melding van het verbonden zijn
			ShowConnectedBalloon();
		}

		private void timerFade_Tick(object sender, EventArgs e)
		{
			if(m_bHidden)
			{
				if(m_iOpacity > 0)
				{
					// Steps of 5 every 50 ms: fading in from 0 to 70 takes 14 ticks, about 0.7
					// seconds.
					m_iOpacity -= 5;
				}
				else
				{
					this.Hide();
					timerFade.Stop();
				}
			}
			else
			{
				if(m_iOpacity < 70)
				{
					m_iOpacity += 5;
				}
				else
				{
					timerFade.Stop();
				}
			}
			Opacity = m_iOpacity / 100.0;
		}
		private void LogRotate_Tick(object sender, EventArgs e)
		{
			m_ppp.LogRotate();
		}

		private void releasePortShortlyToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// Poort sluiten en terug vrijgeven
			try
			{
				serialPort1.Close();
				for(uint ui = 0; ui < 20; ui++)
				{
					Fixers[ui].Close();
				}
			}
			catch(Exception)
			{
				// Poort al gesloten
			}
			// Timer stopzetten
			timer1.Stop();
			// Na 30 timerticks de poort weer openen
			m_ppp.m_iDelayPort = 30;
			if(m_ppp.m_ioStateChanged != null) m_ppp.m_ioStateChanged(pppIOState.PPP_IO_STATE_DELAY_PORT);
			timer1.Start();
		}
		// Cleanup on close/exit of form
		protected override void Dispose(bool disposing)
		{
			try {
				// Sluit hoofd poort
				serialPort1.Close();
				// Sluit openstaande alternatieve poorten
				for(uint ui = 0; ui < 20; ui++)
				{
					Fixers[ui].Close();
				}
			}
			catch(Exception)
			{
				// Fout bij sluiten negeren
			}
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}

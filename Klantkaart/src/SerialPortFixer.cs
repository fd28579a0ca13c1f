using System.IO.Ports;

namespace Klantkaart
{
	/// <summary>
	/// Houdt een kandidaat poort open en meldt het aan het formulier zodra er data binnenkomt.
	/// </summary>
	public class SerialPortFixer
	{
		protected uint m_iID;
		protected frmSystemTray m_form;
		protected SerialPort m_port = new SerialPort();

		public SerialPortFixer(uint id, frmSystemTray form)
		{
			m_iID = id;
			m_form = form;
			m_port.DataReceived += delegate { m_form.ReceivedBytes(m_iID); };
		}
		public bool IsOpen
		{
			get { return m_port.IsOpen; }
		}
		public string PortName
		{
			get { return m_port.PortName; }
		}
		public void BaudRate(uint baud)
		{
			m_port.BaudRate = (int)baud;
		}
		// Lege naam: de laatst gebruikte poort opnieuw openen
		public void Open(string name)
		{
			if(!string.IsNullOrEmpty(name)) m_port.PortName = name;
			m_port.Open();
		}
		public void Close()
		{
			if(m_port.IsOpen) m_port.Close();
		}
	}
}

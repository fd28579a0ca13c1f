/*
 * Keeps the program settings in a dictionary that is filled once from the user's registry key,
 * with built-in defaults for any value that is missing. The properties read and write only that
 * dictionary, and nothing reaches the registry until Save writes every value back. Save stores
 * integers as DWORD and everything else as strings. Both Save and setting SystemTrayForm pass the
 * baud rate on to the tray form. Serial port names come from the system, cut after their number.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Klantkaart
{
	/// <summary>
	/// Instellingen van het programma, bewaard in HKEY_CURRENT_USER\Software\Klantkaart.
	/// </summary>
	public static class CSettings
	{
		const string REGISTRY_KEY = "Software\\Klantkaart";
		static Dictionary<string, object> m_values;
		static List<string> m_portNames = new List<string>();
		static frmSystemTray m_systemTrayForm;

		// Bij het eerste gebruik inlezen, met de standaardwaarden voor wat ontbreekt
		static Dictionary<string, object> Values
		{
			get
			{
				if(m_values == null)
				{
					m_values = new Dictionary<string, object>
					{
						{ "AutoDetect", 1 }, { "ShowPopup", 0 }, { "SerialBaud", 9600 }, { "SupportEmail", "" },
						{ "ClientEmail", "" }, { "EmailServer", "" }, { "UseProxyServer", 0 }, { "ProxyType", "Default" },
						{ "ProxyServerAddress", "" }, { "ProxyServerPort", 0 }, { "UseProxyAuthentication", 0 },
						{ "ProxyServerUsername", "" }, { "ProxyServerPassword", "" }, { "MaxPorts", 1 }
					};
					// Twenty port slots, SerialPort0 to SerialPort19, empty by default.
					for(uint ui = 0; ui < 20; ui++) m_values["SerialPort" + ui] = "";
					using(RegistryKey key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY))
					{
						if(key != null)
						{
							foreach(string name in new List<string>(m_values.Keys))
							{
								object value = key.GetValue(name);
								// The type of the default decides the conversion: int for integer
								// settings, string otherwise; Convert.ToInt32 throws on text that
								// is not a number.
								if(value != null) m_values[name] = m_values[name] is int ? (object)Convert.ToInt32(value) : value.ToString();
							}
						}
					}
				}
				return m_values;
			}
		}
		/// <summary>
		/// The cast needs an int, which the loader and SetBool always store.
		/// </summary>
		static bool GetBool(string name) { return (int)Values[name] != 0; }
		static void SetBool(string name, bool value) { Values[name] = value ? 1 : 0; }

		public static bool AutoDetect { get { return GetBool("AutoDetect"); } set { SetBool("AutoDetect", value); } }
		public static bool ShowPopup { get { return GetBool("ShowPopup"); } set { SetBool("ShowPopup", value); } }
		public static int SerialBaud { get { return (int)Values["SerialBaud"]; } set { Values["SerialBaud"] = value; } }
		public static string SupportEmail { get { return (string)Values["SupportEmail"]; } set { Values["SupportEmail"] = value; } }
		public static string ClientEmail { get { return (string)Values["ClientEmail"]; } set { Values["ClientEmail"] = value; } }
		public static string EmailServer { get { return (string)Values["EmailServer"]; } set { Values["EmailServer"] = value; } }
		public static bool UseProxyServer { get { return GetBool("UseProxyServer"); } set { SetBool("UseProxyServer", value); } }
		public static string ProxyType { get { return (string)Values["ProxyType"]; } set { Values["ProxyType"] = value; } }
		public static string ProxyServerAddress { get { return (string)Values["ProxyServerAddress"]; } set { Values["ProxyServerAddress"] = value; } }
		public static int ProxyServerPort { get { return (int)Values["ProxyServerPort"]; } set { Values["ProxyServerPort"] = value; } }
		public static bool UseProxyAuthentication { get { return GetBool("UseProxyAuthentication"); } set { SetBool("UseProxyAuthentication", value); } }
		public static string ProxyServerUsername { get { return (string)Values["ProxyServerUsername"]; } set { Values["ProxyServerUsername"] = value; } }
		public static string ProxyServerPassword { get { return (string)Values["ProxyServerPassword"]; } set { Values["ProxyServerPassword"] = value; } }

		// Aantal poorten dat tegelijk bediend wordt (1 t/m 20), alleen uit het register
		public static uint MaxPorts
		{
			// Clamped, so 0 gives 1 and 30 gives 20.
			get { return (uint)Math.Max(1, Math.Min(20, (int)Values["MaxPorts"])); }
		}
		public static string SerialPort(uint i)
		{
			return (string)Values["SerialPort" + i];
		}
		public static void SerialPort(uint i, string name)
		{
			// null is stored as empty, which SerialPorts treats as an unused slot.
			Values["SerialPort" + i] = name ?? "";
		}
		// Namen van de gevulde posities, gescheiden door ", "
		public static string SerialPorts()
		{
			List<string> ports = new List<string>();
			for(uint ui = 0; ui < 20; ui++)
			{
				if(SerialPort(ui) != "") ports.Add(SerialPort(ui));
			}
			return string.Join(", ", ports);
		}
		public static void BuildPortNames()
		{
			List<string> names = new List<string>();
			foreach(string port in System.IO.Ports.SerialPort.GetPortNames())
			{
				// Keeps the text up to the first run of digits, so "COM3x" becomes "COM3"; names
				// without digits are unchanged.
				names.Add(Regex.Replace(port, @"(\D*[0-9]+).*", "$1"));
			}
			// The list is replaced, not changed, so a list already returned by PortNames stays as
			// it was.
			m_portNames = names;
		}
		public static List<string> PortNames()
		{
			return m_portNames;
		}

		public static frmSystemTray SystemTrayForm
		{
			get { return m_systemTrayForm; }
			set
			{
				m_systemTrayForm = value;
				if(value != null) value.SerialBaud = SerialBaud;
			}
		}

		public static bool Save()
		{
			try
			{
				using(RegistryKey key = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY))
				{
					foreach(KeyValuePair<string, object> pair in Values)
					{
						// Every entry is written, including defaults that were never in the
						// registry.
						key.SetValue(pair.Key, pair.Value, pair.Value is int ? RegistryValueKind.DWord : RegistryValueKind.String);
					}
				}
			}
			catch(Exception e)
			{
				MessageBox.Show(String.Format("Instellingen niet opgeslagen: {0}", e.Message));
				// After a failure the tray form is not updated.
				return false;
			}
			if(m_systemTrayForm != null) m_systemTrayForm.SerialBaud = SerialBaud;
			return true;
		}
	}
}

/*
 * Relays one TCP connection that the terminal opens over the PPP link to a real socket from this
 * PC, playing the server end of the terminal's TCP session. The constructor starts a thread that
 * connects (directly, or through an HTTP, SOCKS4/4a or SOCKS5 proxy), answers with a SYN-ACK and
 * then queues everything the server sends in m_send. CPPP passes each segment from the terminal to
 * Segment. Segment drops acknowledged bytes from m_send, writes in-order payload to the server and
 * sends an ACK. Push cuts m_send into segments within the terminal's window and MSS, and
 * Retransmit resends from the oldest unacknowledged byte.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Klantkaart
{
	/// <summary>
	/// Eén TCP verbinding van de terminal, doorgezet naar een echte verbinding vanaf deze PC (direct of via
	/// de ingestelde proxy). Alle methodes behalve de socket thread lopen onder het lock van CPPP.
	/// </summary>
	public class CConnection
	{
		/// <summary>
		/// TCP header flag bits; CPPP also uses them to classify segments.
		/// </summary>
		public const byte FIN = 0x01, SYN = 0x02, RST = 0x04, PSH = 0x08, ACK = 0x10;
		protected CPPP m_ppp;
		protected byte[] m_terminal;
		protected int m_iTerminalPort;
		protected IPAddress m_destination;
		protected int m_iPort;
		protected TcpClient m_client;
		protected Stream m_stream;
		/// <summary>
		/// m_uRcvNext is the next sequence number expected from the terminal and goes into every
		/// ACK; m_uSndUna is the number of the first byte of m_send, the oldest one not yet
		/// acknowledged.
		/// </summary>
		protected uint m_uRcvNext, m_uSndUna;
		// Bytes van de server vanaf m_uSndUna; de eerste m_iSent ervan zijn naar de terminal verstuurd
		protected List<byte> m_send = new List<byte>();
		protected int m_iSent, m_iWindow, m_iMss;
		/// <summary>
		/// m_bOpen is set once the server is reached and the SYN-ACK sent; m_bServerClosed means
		/// the server's stream ended, so a FIN follows the queued data.
		/// </summary>
		protected bool m_bOpen, m_bClosed, m_bServerClosed, m_bFinSent, m_bFinAcked, m_bFinReceived;
		/// <summary>
		/// Start of the current retransmit timeout: the first send of now-outstanding data, or the
		/// last ACK that made progress.
		/// </summary>
		protected DateTime m_dtSent;
		protected long m_lBytesOut, m_lBytesIn;

		/// <summary>
		/// seq is the terminal's initial sequence number from its SYN, so SYN seq 1000 makes 1001
		/// the first expected byte; our own initial number is random.
		/// </summary>
		public CConnection(CPPP ppp, byte[] terminal, int terminalPort, IPAddress destination, int port, uint seq, int window, int mss)
		{
			m_ppp = ppp;
			m_terminal = terminal;
			m_iTerminalPort = terminalPort;
			m_destination = destination;
			m_iPort = port;
			m_uRcvNext = seq + 1;
			m_uSndUna = (uint)new Random().Next();
			m_iWindow = window;
			m_iMss = mss;
			new Thread(Run) { IsBackground = true }.Start();
		}
		public override string ToString()
		{
			return String.Format("{0}:{1}", m_destination, m_iPort);
		}

		// Socket thread: verbinden, dan lezen tot de server sluit
		protected void Run()
		{
			string szVia;
			try
			{
				m_client = new TcpClient();
				// Connecting runs outside m_lock because it can block for long; CPPP holds the
				// lock while storing this object, so a failure here still finds it in Remove.
				m_stream = Connect(out szVia);
			}
			catch(Exception e)
			{
				lock(m_ppp.m_lock)
				{
					m_ppp.Log(String.Format("Verbinding {0} mislukt: {1}", this, e.Message));
					// If the terminal already reset or the link dropped, m_bClosed is set and no
					// RST is sent.
					if(!m_bClosed) SendTcp(RST | ACK, 0, null);
					Close();
				}
				return;
			}
			lock(m_ppp.m_lock)
			{
				if(m_bClosed)
				{
					m_client.Close();
					return;
				}
				m_ppp.Log(String.Format("Verbinding {0} geopend, {1}", this, szVia));
				m_bOpen = true;
				// The post-increment makes the SYN take one sequence number, so the first data
				// byte gets the next one.
				SendTcp(SYN | ACK, m_uSndUna++, null);
			}
			byte[] buffer = new byte[4096];
			int iRead;
			try
			{
				while((iRead = m_stream.Read(buffer, 0, buffer.Length)) > 0)
				{
					lock(m_ppp.m_lock)
					{
						// Only queued here; Push sends what the window allows and the rest waits
						// for ACKs handled in Segment.
						m_send.AddRange(new ArraySegment<byte>(buffer, 0, iRead));
						Push(pppIOState.PPP_IO_STATE_READING_NOTIFY);
					}
				}
			}
			catch(Exception)
			{
				// Socket gesloten
			}
			lock(m_ppp.m_lock)
			{
				// End of stream and read errors both count as the server closing; Push sends the
				// FIN once all queued data has gone out.
				m_bServerClosed = true;
				Push(pppIOState.PPP_IO_STATE_READING_NOTIFY);
			}
		}

		// Verbinding naar de bestemming, direct of via de proxy uit de instellingen
		protected Stream Connect(out string szVia)
		{
			// An empty type means direct; with the proxy disabled the stored type is ignored.
			string szType = CSettings.UseProxyServer ? CSettings.ProxyType : "";
			string szHost = CSettings.ProxyServerAddress;
			int iPort = CSettings.ProxyServerPort;
			if(szType == "Default")
			{
				// De proxy van het systeem; geeft het systeem geen proxy dan de bestemming zelf
				Uri proxy = WebRequest.GetSystemWebProxy().GetProxy(new Uri(String.Format("http://{0}/", this)));
				// A system proxy that is the destination itself means no proxy; any other one is
				// used as an HTTP proxy.
				szType = proxy == null || proxy.Host == m_destination.ToString() && proxy.Port == m_iPort ? "" : "Http";
				if(proxy != null)
				{
					szHost = proxy.Host;
					iPort = proxy.Port;
				}
			}
			if(szType == "")
			{
				szVia = "direct";
				m_client.Connect(m_destination, m_iPort);
				return m_client.GetStream();
			}
			szVia = String.Format("via {0} proxy {1}:{2}", szType, szHost, iPort);
			m_client.Connect(szHost, iPort);
			Stream stream = m_client.GetStream();
			bool bAuth = CSettings.UseProxyAuthentication;
			string szUser = bAuth ? CSettings.ProxyServerUsername : "";
			List<byte> request = new List<byte>();
			byte[] reply;
			switch(szType)
			{
			case "Http":
				string szRequest = String.Format("CONNECT {0} HTTP/1.1\r\nHost: {0}\r\n", this);
				if(bAuth) szRequest += String.Format("Proxy-Authorization: Basic {0}\r\n", Convert.ToBase64String(Encoding.UTF8.GetBytes(szUser + ":" + CSettings.ProxyServerPassword)));
				Write(stream, Encoding.ASCII.GetBytes(szRequest + "\r\n"));
				// Kop byte voor byte lezen, wat erna komt is al van de server
				string szAnswer = "";
				while(!szAnswer.EndsWith("\r\n\r\n")) szAnswer += (char)Read(stream, 1)[0];
				// Only the status line is checked: any 2xx means the tunnel is open.
				string szStatus = szAnswer.Substring(0, szAnswer.IndexOf('\r'));
				if(!Regex.IsMatch(szStatus, @"^HTTP/\d\.\d 2\d\d")) throw new IOException(String.Format("proxy antwoordt {0}", szStatus));
				break;
			case "Socks4":
			case "Socks4a":
				// SOCKS4 connect request: version 4, command 1, big-endian port, IPv4 address,
				// then the zero-terminated user id.
				request.AddRange(new byte[] { 4, 1, (byte)(m_iPort >> 8), (byte)m_iPort });
				request.AddRange(szType == "Socks4" ? m_destination.GetAddressBytes() : new byte[] { 0, 0, 0, 1 });
				request.AddRange(Encoding.ASCII.GetBytes(szUser + "\0"));
				if(szType == "Socks4a") request.AddRange(Encoding.ASCII.GetBytes(m_destination + "\0"));
				Write(stream, request.ToArray());
				reply = Read(stream, 8);
				// 0x5A in the second reply byte means the request was granted.
				if(reply[1] != 0x5A) throw new IOException(String.Format("proxy antwoordt {0:X2}", reply[1]));
				break;
			case "Socks5":
				// Offers exactly one method, 2 (user/password) or 0 (none), and requires the proxy
				// to pick that one.
				Write(stream, new byte[] { 5, 1, (byte)(bAuth ? 2 : 0) });
				reply = Read(stream, 2);
				if(reply[1] != (bAuth ? 2 : 0)) throw new IOException(String.Format("proxy antwoordt methode {0:X2}", reply[1]));
				if(bAuth)
				{
					// RFC 1929
					byte[] user = Encoding.UTF8.GetBytes(szUser), password = Encoding.UTF8.GetBytes(CSettings.ProxyServerPassword);
					request.Add(1);
					request.Add((byte)user.Length);
					request.AddRange(user);
					request.Add((byte)password.Length);
					request.AddRange(password);
					Write(stream, request.ToArray());
					reply = Read(stream, 2);
					if(reply[1] != 0) throw new IOException(String.Format("proxy weigert gebruiker, {0:X2}", reply[1]));
					request.Clear();
				}
				// Connect request: version 5, command 1, reserved 0, address type 1 (IPv4), then
				// address and port.
				request.AddRange(new byte[] { 5, 1, 0, 1 });
				request.AddRange(m_destination.GetAddressBytes());
				request.AddRange(new byte[] { (byte)(m_iPort >> 8), (byte)m_iPort });
				Write(stream, request.ToArray());
				reply = Read(stream, 4);
				if(reply[1] != 0) throw new IOException(String.Format("proxy antwoordt {0:X2}", reply[1]));
				// Gebonden adres en poort overslaan
				Read(stream, (reply[3] == 1 ? 4 : reply[3] == 4 ? 16 : Read(stream, 1)[0]) + 2);
				break;
			default:
				throw new IOException(String.Format("onbekend proxy type {0}", szType));
			}
			return stream;
		}
		protected static void Write(Stream stream, byte[] data)
		{
			stream.Write(data, 0, data.Length);
		}
		protected static byte[] Read(Stream stream, int iCount)
		{
			byte[] data = new byte[iCount];
			// Loops because one stream read may return fewer bytes than asked; a zero-byte read
			// becomes an IOException.
			for(int i = 0, n; i < iCount; i += n)
			{
				if((n = stream.Read(data, i, iCount - i)) == 0) throw new IOException("proxy sluit de verbinding");
			}
			return data;
		}

		// Een segment van de terminal
		public void Segment(byte flags, uint seq, uint ack, int window, byte[] payload)
		{
			if((flags & RST) != 0)
			{
				Close();
				return;
			}
			if(!m_bOpen) return;
			if((flags & SYN) != 0)
			{
				// SYN herhaald: SYN-ACK opnieuw
				if(seq + 1 == m_uRcvNext) SendTcp(SYN | ACK, m_uSndUna - 1, null);
				return;
			}
			// Newly acknowledged count, modulo 2^32; it is taken only if it advances and covers at
			// most the sent data plus the FIN. Example: m_uSndUna 5000, 300 bytes sent and FIN
			// sent, ack 5301: 300 bytes removed and the FIN marked acknowledged.
			int iAcked = (int)(ack - m_uSndUna);
			if((flags & ACK) != 0 && iAcked > 0 && iAcked <= m_iSent + (m_bFinSent ? 1 : 0))
			{
				int iData = Math.Min(iAcked, m_iSent);
				m_send.RemoveRange(0, iData);
				m_iSent -= iData;
				m_lBytesIn += iData;
				m_uSndUna += (uint)iData;
				if(iAcked > iData) m_bFinAcked = true;
				// Restarting the timer on progress keeps Retransmit from resending data that is
				// still getting through.
				m_dtSent = DateTime.Now;
			}
			m_iWindow = window;
			if(payload.Length > 0 || (flags & FIN) != 0)
			{
				// Alleen wat op volgorde komt; anders een ACK van wat verwacht wordt
				if(seq == m_uRcvNext && !m_bFinReceived)
				{
					if(payload.Length > 0)
					{
						try
						{
							Write(m_stream, payload);
						}
						catch(Exception)
						{
							// A failed write to the server resets the terminal's side and ends the
							// relay.
							SendTcp(RST | ACK, SndNext(), null);
							Close();
							return;
						}
						m_uRcvNext += (uint)payload.Length;
						m_lBytesOut += payload.Length;
						m_ppp.SetState(pppIOState.PPP_IO_STATE_WRITING_NOTIFY);
					}
					if((flags & FIN) != 0)
					{
						// The FIN takes one sequence number; shutting down only the send side
						// passes the half-close on while the server's replies can still be read.
						m_uRcvNext++;
						m_bFinReceived = true;
						try
						{
							m_client.Client.Shutdown(SocketShutdown.Send);
						}
						catch(Exception)
						{
							// Server al weg
						}
					}
				}
				// Every segment with data or FIN, in order or not, gets an ACK of m_uRcvNext, so
				// the terminal resends from the expected byte.
				SendTcp(ACK, SndNext(), null);
			}
			Push(pppIOState.PPP_IO_STATE_READING_NOTIFY);
			if(m_bFinReceived && m_bFinAcked) Close();
		}
		protected uint SndNext()
		{
			return m_uSndUna + (uint)m_iSent + (m_bFinSent ? 1u : 0u);
		}
		// Bytes van de server naar de terminal, binnen MSS en venster; daarna de FIN
		protected void Push(pppIOState state)
		{
			while(m_bOpen && !m_bClosed)
			{
				// One MSS at most, limited by the window left after bytes in flight and by unsent
				// data. Example: MSS 536, window 2000, 1500 in flight, 2500 queued: 500 bytes.
				int iSize = Math.Min(Math.Min(m_iMss, m_iWindow - m_iSent), m_send.Count - m_iSent);
				if(iSize <= 0) break;
				if(m_iSent == 0) m_dtSent = DateTime.Now;
				SendTcp(PSH | ACK, m_uSndUna + (uint)m_iSent, m_send.GetRange(m_iSent, iSize));
				m_iSent += iSize;
				m_ppp.SetState(state);
			}
			// The FIN goes out only after the server closed and every queued byte has been sent;
			// it takes the number after the last data byte.
			if(m_bOpen && !m_bClosed && m_bServerClosed && !m_bFinSent && m_iSent == m_send.Count)
			{
				if(m_iSent == 0) m_dtSent = DateTime.Now;
				SendTcp(FIN | ACK, m_uSndUna + (uint)m_iSent, null);
				m_bFinSent = true;
			}
		}
		// Elke seconde: wat na een paar seconden niet bevestigd is opnieuw sturen
		public void Retransmit()
		{
			// Called each second by CPPP's timer; after 3 seconds without progress all outstanding
			// data and the FIN are marked unsent, and Push resends them from m_uSndUna.
			if(m_bOpen && (m_iSent > 0 || m_bFinSent && !m_bFinAcked) && DateTime.Now - m_dtSent > TimeSpan.FromSeconds(3))
			{
				m_iSent = 0;
				m_bFinSent = false;
				Push(pppIOState.PPP_IO_STATE_WRITING_REPRINT_NOTIFY);
			}
		}
		public void Close()
		{
			// Only the first call does anything; closing the client ends Run's read loop.
			if(m_bClosed) return;
			m_bClosed = true;
			if(m_bOpen) m_ppp.Log(String.Format("Verbinding {0} gesloten, {1} bytes verstuurd, {2} bytes ontvangen", this, m_lBytesOut, m_lBytesIn));
			if(m_client != null) m_client.Close();
			m_ppp.Remove(this);
		}

		protected void SendTcp(byte flags, uint seq, List<byte> payload)
		{
			List<byte> segment = new List<byte> { (byte)(m_iPort >> 8), (byte)m_iPort, (byte)(m_iTerminalPort >> 8), (byte)m_iTerminalPort };
			segment.AddRange(CPPP.BigEndian(seq));
			segment.AddRange(CPPP.BigEndian((flags & ACK) != 0 ? m_uRcvNext : 0));
			// Bij SYN de eigen MSS (1460) als optie
			segment.AddRange(new byte[] { (byte)((flags & SYN) != 0 ? 0x60 : 0x50), flags, 0xFF, 0xFF, 0, 0, 0, 0 });
			if((flags & SYN) != 0) segment.AddRange(new byte[] { 2, 4, 0x05, 0xB4 });
			if(payload != null) segment.AddRange(payload);
			m_ppp.SendIp(6, m_destination.GetAddressBytes(), m_terminal, segment, 16);
		}
	}
}

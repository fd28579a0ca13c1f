/*
 * Implements the PC's end of the PPP link the terminal builds over the serial line, and routes its
 * IP traffic. SerialIn unescapes HDLC bytes into frames, checks the FCS and passes them to
 * ReceiveFrame, which sends LCP and IPCP packets to Control and IP datagrams to IpIn. Control
 * negotiates LCP, then IPCP with fixed addresses; m_bConnected only turns true once both sides
 * have acknowledged both. IpIn hands TCP segments to a CConnection per terminal port and
 * destination, and answers DNS queries on the thread pool. Replies go out through SendIp,
 * SendControl and SendFrame to m_serialOut, with m_lock ordering the serial thread, socket threads
 * and the one-second retransmit timer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Klantkaart
{
	/// <summary>
	/// De kant van het programma van de PPP verbinding die de terminal over de seriële lijn opbouwt:
	/// HDLC framing (RFC 1662), LCP (RFC 1661) en IPCP (RFC 1332, 1877).
	/// </summary>
	public class CPPP
	{
		public delegate bool SerialOut(List<byte> data);
		/// <summary>
		/// Receives each finished, escaped frame for the serial port; its bool result is not used.
		/// </summary>
		public event SerialOut m_serialOut;
		public delegate void IOStateChanged(pppIOState state);
		public IOStateChanged m_ioStateChanged;
		// Aftellen (timer ticks) voordat de poort weer gezocht wordt
		public int m_iDelayPort;

		const ushort PROTO_IP = 0x0021, PROTO_LCP = 0xC021, PROTO_IPCP = 0x8021;
		/// <summary>
		/// Packet codes for LCP and IPCP as defined in RFC 1661.
		/// </summary>
		const byte CONF_REQ = 1, CONF_ACK = 2, CONF_NAK = 3, CONF_REJ = 4, TERM_REQ = 5, TERM_ACK = 6, CODE_REJ = 7, PROT_REJ = 8, ECHO_REQ = 9, ECHO_REP = 10;
		// Vaste adressen van de verbinding: die van het programma (ook de DNS server) en die van de terminal
		public static readonly byte[] LOCAL_ADDRESS = { 10, 64, 64, 1 };
		public static readonly byte[] TERMINAL_ADDRESS = { 10, 64, 64, 2 };

		// Eén lock voor de toestand en de volgorde van de frames (seriële thread en sockets)
		internal object m_lock = new object();
		protected object m_logLock = new object();
		/// <summary>
		/// Frame being received, already unescaped; m_bEscape records that the previous byte was
		/// 0x7D.
		/// </summary>
		protected List<byte> m_frame = new List<byte>();
		protected bool m_bEscape;
		protected pppIOState m_state = pppIOState.PPP_IO_STATE_DISCONNECTED;
		protected volatile bool m_bConnected;
		/// <summary>
		/// Per protocol: AckSent means we accepted the terminal's request, AckReceived that it
		/// accepted ours; m_bMagic is cleared when the terminal refuses our Magic-Number.
		/// </summary>
		protected bool m_bLcpAckSent, m_bLcpAckReceived, m_bIpcpAckSent, m_bIpcpAckReceived, m_bMagic = true;
		/// <summary>
		/// Identifier of our last request, incremented per request and wrapping at 255.
		/// </summary>
		protected byte m_iID;
		protected uint m_uMagic = (uint)new Random().Next();
		protected StreamWriter m_log;
		// TCP verbindingen van de terminal, op bronpoort en bestemming
		protected Dictionary<string, CConnection> m_connections = new Dictionary<string, CConnection>();
		protected System.Threading.Timer m_retransmit;
		protected ushort m_iIpID;

		public CPPP(frmSystemTray form)
		{
			Log("Klantkaart gestart");
			m_retransmit = new System.Threading.Timer(delegate
			{
				lock(m_lock)
				{
					// Runs on a pool thread under m_lock and walks a copy of the connections.
					foreach(CConnection connection in new List<CConnection>(m_connections.Values)) connection.Retransmit();
				}
			}, null, 1000, 1000);
		}
		public bool IsConnected
		{
			get { return m_bConnected; }
		}

		// Bytes van de terminal, in willekeurige stukken
		public void SerialIn(List<byte> data)
		{
			lock(m_lock)
			{
				foreach(byte b in data)
				{
					if(b == 0x7E)
					{
						// 0x7E ends a frame. Running the FCS over the data and the received FCS
						// gives 0xF0B8 for an intact frame, and the two FCS bytes are dropped
						// before ReceiveFrame; empty frames between back-to-back flags are skipped
						// silently.
						if(m_frame.Count >= 4 && Fcs(m_frame) == 0xF0B8) ReceiveFrame(m_frame.GetRange(0, m_frame.Count - 2));
						else if(m_frame.Count > 0) Log(String.Format("Frame van {0} bytes met foute FCS genegeerd", m_frame.Count));
						m_frame.Clear();
						m_bEscape = false;
					}
					else if(b == 0x7D) m_bEscape = true;
					else
					{
						// The byte after 0x7D is restored by XOR 0x20, so 7D 5E gives 7E.
						m_frame.Add(m_bEscape ? (byte)(b ^ 0x20) : b);
						m_bEscape = false;
					}
				}
			}
		}
		protected static ushort Fcs(List<byte> data)
		{
			// CRC-16 of RFC 1662: starts at 0xFFFF and works bit by bit with the reversed
			// polynomial 0x8408.
			ushort fcs = 0xFFFF;
			foreach(byte b in data)
			{
				fcs ^= b;
				for(int i = 0; i < 8; i++) fcs = (ushort)((fcs & 1) != 0 ? (fcs >> 1) ^ 0x8408 : fcs >> 1);
			}
			return fcs;
		}
		protected void ReceiveFrame(List<byte> frame)
		{
			// Address and control bytes FF 03 may be left out; the 2-byte protocol must remain.
			int i = (frame[0] == 0xFF && frame[1] == 0x03) ? 2 : 0;
			if(frame.Count < i + 2) return;
			ushort proto = (ushort)(frame[i] << 8 | frame[i + 1]);
			byte[] packet = frame.GetRange(i + 2, frame.Count - i - 2).ToArray();
			if(proto == PROTO_IP) IpIn(packet);
			else if(proto != PROTO_LCP && proto != PROTO_IPCP)
			{
				Log(String.Format("Protocol {0:X4} geweigerd", proto));
				// Protocol-Reject carries the rejected protocol number and then the packet.
				List<byte> rejected = new List<byte> { frame[i], frame[i + 1] };
				rejected.AddRange(packet);
				SendControl(PROTO_LCP, PROT_REJ, ++m_iID, rejected);
			}
			else if(packet.Length >= 4)
			{
				// The length field bounds the data and padding after it is ignored; a 20-byte
				// packet with length 14 gives 10 data bytes.
				int length = Math.Min(packet.Length, packet[2] << 8 | packet[3]);
				byte[] data = new byte[Math.Max(0, length - 4)];
				Array.Copy(packet, 4, data, 0, data.Length);
				Control(proto, packet[0], packet[1], data, packet);
			}
		}

		// LCP en IPCP pakketten
		protected void Control(ushort proto, byte code, byte id, byte[] data, byte[] packet)
		{
			bool lcp = proto == PROTO_LCP;
			switch(code)
			{
			case CONF_REQ:
				// Nieuwe onderhandeling op een open verbinding: verbinding eerst neer
				if(lcp ? m_bLcpAckSent && m_bLcpAckReceived : m_bIpcpAckSent && m_bIpcpAckReceived) LinkDown();
				if(!m_bConnected) SetState(pppIOState.PPP_IO_STATE_READING);
				// Eigen verzoek (opnieuw) sturen zolang de terminal het niet bevestigd heeft
				if(!(lcp ? m_bLcpAckReceived : m_bIpcpAckReceived)) SendRequest(proto);
				bool acked = ConfigureRequest(proto, id, data, lcp ? (Func<byte[], byte[]>)LcpOption : IpcpOption);
				if(lcp) m_bLcpAckSent = acked;
				else m_bIpcpAckSent = acked;
				Negotiated(lcp);
				break;
			case CONF_ACK:
				if(lcp) m_bLcpAckReceived = true;
				else m_bIpcpAckReceived = true;
				Negotiated(lcp);
				break;
			case CONF_NAK:
			case CONF_REJ:
				// Magic-Number niet gewenst: verzoek zonder opties
				if(lcp)
				{
					// Any Nak or Reject of our LCP request drops the Magic-Number and sends an
					// empty request; IPCP Naks and Rejects are not answered.
					m_bMagic = false;
					SendRequest(proto);
				}
				break;
			case TERM_REQ:
				SendControl(proto, TERM_ACK, id, new byte[0]);
				LinkDown();
				break;
			case ECHO_REQ:
				if(!lcp) goto default;
				// The data starts with the terminal's 4-byte magic number; the reply puts ours in
				// its place and echoes the rest.
				List<byte> reply = new List<byte>(MagicNumber());
				if(data.Length > 4) reply.AddRange(new ArraySegment<byte>(data, 4, data.Length - 4));
				SendControl(proto, ECHO_REP, id, reply);
				break;
			case TERM_ACK:
			case CODE_REJ:
				break;
			case PROT_REJ:
			case ECHO_REP:
			case 11: // Discard-Request
				// These LCP-only codes are dropped over LCP and get a Code-Reject over IPCP.
				if(!lcp) goto default;
				break;
			default:
				Log(String.Format("Onbekende code {0} van {1:X4} geweigerd", code, proto));
				SendControl(proto, CODE_REJ, ++m_iID, packet);
				break;
			}
		}
		// Controleert de opties van een Configure-Request; check geeft per optie dezelfde optie (Ack),
		// een vervangende optie (Nak) of null (Reject). Geeft true als het verzoek bevestigd is.
		protected bool ConfigureRequest(ushort proto, byte id, byte[] data, Func<byte[], byte[]> check)
		{
			List<byte> ack = new List<byte>(), nak = new List<byte>(), reject = new List<byte>();
			// Options are walked by their length byte; a length below 2 or past the end stops the
			// walk.
			for(int i = 0; i + 2 <= data.Length && data[i + 1] >= 2 && i + data[i + 1] <= data.Length; i += data[i + 1])
			{
				byte[] option = new byte[data[i + 1]];
				Array.Copy(data, i, option, 0, option.Length);
				byte[] answer = check(option);
				// The check returns the very same array to accept, so reference identity, not
				// content, decides Ack.
				if(answer == null) reject.AddRange(option);
				else if(answer == option) ack.AddRange(option);
				else nak.AddRange(answer);
			}
			// Reject goes before Nak and Nak before Ack; an Ack repeats all options.
			if(reject.Count > 0)
			{
				Log(String.Format("Opties van {0:X4} geweigerd: {1}", proto, BitConverter.ToString(reject.ToArray())));
				SendControl(proto, CONF_REJ, id, reject);
			}
			else if(nak.Count > 0) SendControl(proto, CONF_NAK, id, nak);
			else SendControl(proto, CONF_ACK, id, ack);
			return reject.Count == 0 && nak.Count == 0;
		}
		// Alleen MRU, ACCM en Magic-Number
		protected static byte[] LcpOption(byte[] option)
		{
			// Any value is accepted; SendFrame escapes every byte below 0x20 whatever ACCM is
			// agreed.
			return option[0] == 1 || option[0] == 2 || option[0] == 5 ? option : null;
		}
		// IP-Address moet dat van de terminal zijn, Primary-DNS dat van het programma
		protected static byte[] IpcpOption(byte[] option)
		{
			// A wrong value gets a Nak with the right address, for example 3 6 0 0 0 0 becomes 3 6
			// 10 64 64 2; any other option or length is rejected.
			byte[] address = option[0] == 3 ? TERMINAL_ADDRESS : option[0] == 129 ? LOCAL_ADDRESS : null;
			if(address == null || option.Length != 6) return null;
			for(int i = 0; i < 4; i++)
			{
				if(option[i + 2] != address[i]) return new byte[] { option[0], 6, address[0], address[1], address[2], address[3] };
			}
			return option;
		}
		protected byte[] MagicNumber()
		{
			// After a Reject the magic number goes out as zero.
			return BigEndian(m_bMagic ? m_uMagic : 0);
		}
		protected void SendRequest(ushort proto)
		{
			List<byte> options = new List<byte>();
			// IPCP offers our own address as option 3; LCP offers only the Magic-Number, or
			// nothing after a Reject.
			if(proto == PROTO_IPCP) options.AddRange(new byte[] { 3, 6 });
			else if(m_bMagic) options.AddRange(new byte[] { 5, 6 });
			if(options.Count > 0) options.AddRange(proto == PROTO_IPCP ? LOCAL_ADDRESS : MagicNumber());
			SendControl(proto, CONF_REQ, ++m_iID, options);
		}
		protected void Negotiated(bool lcp)
		{
			// LCP open: IPCP beginnen
			if(lcp && m_bLcpAckSent && m_bLcpAckReceived) SendRequest(PROTO_IPCP);
			// Needs all four flags; later Acks do not log again.
			if(m_bLcpAckSent && m_bLcpAckReceived && m_bIpcpAckSent && m_bIpcpAckReceived && !m_bConnected)
			{
				m_bConnected = true;
				Log(String.Format("Verbinding met terminal opgebouwd, terminal {0}", String.Join(".", TERMINAL_ADDRESS)));
				SetState(pppIOState.PPP_IO_STATE_IDLE);
			}
		}
		protected void LinkDown()
		{
			if(m_bConnected) Log("Verbinding met terminal verbroken");
			m_bConnected = m_bLcpAckSent = m_bLcpAckReceived = m_bIpcpAckSent = m_bIpcpAckReceived = false;
			m_bMagic = true;
			// Works on a copy because Close removes each connection from the dictionary through
			// Remove.
			foreach(CConnection connection in new List<CConnection>(m_connections.Values)) connection.Close();
			SetState(pppIOState.PPP_IO_STATE_DISCONNECTED);
		}
		// Alleen wijzigingen melden
		internal void SetState(pppIOState state)
		{
			if(state == m_state) return;
			m_state = state;
			IOStateChanged handler = m_ioStateChanged;
			if(handler != null) handler(state);
		}

		// IP datagrammen van de terminal: TCP naar het netwerk, DNS naar het eigen adres
		protected void IpIn(byte[] packet)
		{
			// The header length is in 32-bit words, so 0x45 gives 20 bytes, and the total length
			// is capped at the packet. IPv4 is required, with at least 8 bytes after the header so
			// both ports can be read.
			int iHeader = (packet.Length > 0 ? packet[0] & 0x0F : 0) * 4;
			int iLength = packet.Length >= 20 ? Math.Min(packet.Length, packet[2] << 8 | packet[3]) : 0;
			if(!m_bConnected || packet.Length < 20 || packet[0] >> 4 != 4 || iHeader < 20 || iLength < iHeader + 8)
			{
				Log(String.Format("IP datagram van {0} bytes genegeerd", packet.Length));
				return;
			}
			byte[] source = Slice(packet, 12, 4), destination = Slice(packet, 16, 4), data = Slice(packet, iHeader, iLength - iHeader);
			int iSourcePort = data[0] << 8 | data[1], iPort = data[2] << 8 | data[3];
			if(packet[9] == 6 && data.Length >= 20)
			{
				uint seq = (uint)(data[4] << 24 | data[5] << 16 | data[6] << 8 | data[7]);
				uint ack = (uint)(data[8] << 24 | data[9] << 16 | data[10] << 8 | data[11]);
				int iOffset = Math.Min(data.Length, (data[12] >> 4) * 4);
				byte flags = data[13];
				int iWindow = data[14] << 8 | data[15];
				// The key is the terminal port, then the destination address and port, so two
				// connections differ when any of the three does.
				string szKey = String.Format("{0}>{1}:{2}", iSourcePort, new IPAddress(destination), iPort);
				CConnection connection;
				if(m_connections.TryGetValue(szKey, out connection)) connection.Segment(flags, seq, ack, iWindow, Slice(data, iOffset, data.Length - iOffset));
				else if((flags & (CConnection.SYN | CConnection.ACK | CConnection.RST | CConnection.FIN)) == CConnection.SYN)
				{
					// MSS van de terminal uit de opties, anders 536
					int iMss = 536;
					// Kind 0 ends the options, kind 1 is a single byte, others carry a length
					// taken as at least 2; kind 2 is the MSS.
					for(int i = 20; i + 1 < iOffset && data[i] != 0; i += data[i] == 1 ? 1 : Math.Max(2, (int)data[i + 1]))
					{
						if(data[i] == 2 && i + 3 < iOffset) iMss = data[i + 2] << 8 | data[i + 3];
					}
					SetState(pppIOState.PPP_IO_STATE_SENDING);
					m_connections[szKey] = new CConnection(this, source, iSourcePort, new IPAddress(destination), iPort, seq, iWindow, iMss);
				}
				else if((flags & CConnection.RST) == 0)
				{
					// Onbekende verbinding: RST
					List<byte> reset = new List<byte> { data[2], data[3], data[0], data[1] };
					reset.AddRange(BigEndian((flags & CConnection.ACK) != 0 ? ack : 0));
					reset.AddRange(BigEndian(seq + (uint)(data.Length - iOffset) + ((flags & (CConnection.SYN | CConnection.FIN)) != 0 ? 1u : 0u)));
					reset.AddRange(new byte[] { 0x50, CConnection.RST | CConnection.ACK, 0, 0, 0, 0, 0, 0 });
					SendIp(6, destination, source, reset, 16);
				}
			}
			else if(packet[9] == 17 && iPort == 53 && new IPAddress(destination).Equals(new IPAddress(LOCAL_ADDRESS)))
			{
				// Name resolution can block, so it runs off m_lock on the thread pool; the 8-byte
				// UDP header is stripped.
				ThreadPool.QueueUserWorkItem(delegate { DnsAnswer(source, iSourcePort, Slice(data, 8, data.Length - 8)); });
			}
			else Log(String.Format("IP datagram protocol {0} naar {1}:{2} genegeerd", packet[9], new IPAddress(destination), iPort));
		}
		// Een A vraag beantwoorden uit Dns.GetHostAddresses van deze PC; onbekende naam: NXDOMAIN
		protected void DnsAnswer(byte[] terminal, int iPort, byte[] query)
		{
			List<byte> answer;
			try
			{
				List<string> labels = new List<string>();
				int i = 12;
				// Labels are read from offset 12, after the DNS header, up to the zero byte; a
				// malformed query throws and is only logged.
				for(; query[i] != 0; i += query[i] + 1) labels.Add(Encoding.ASCII.GetString(query, i + 1, query[i]));
				bool bTypeA = query[i + 1] == 0 && query[i + 2] == 1;
				// The reply starts as a copy of header and question: the name, its zero byte, and
				// 2 type and 2 class bytes.
				answer = new List<byte>(Slice(query, 0, i + 5));
				// QR set, RD copied from the query, RA set and RCODE 0; all counts except the
				// question count are zeroed.
				answer[2] = (byte)(0x80 | query[2] & 0x01);
				answer[3] = 0x80;
				answer[6] = answer[7] = answer[8] = answer[9] = answer[10] = answer[11] = 0;
				try
				{
					foreach(IPAddress address in Dns.GetHostAddresses(String.Join(".", labels)))
					{
						if(!bTypeA || address.AddressFamily != AddressFamily.InterNetwork) continue;
						// Each record points to the name at offset 12 (C0 0C): type A, class IN,
						// TTL 60 seconds, 4 address bytes.
						answer.AddRange(new byte[] { 0xC0, 0x0C, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4 });
						answer.AddRange(address.GetAddressBytes());
						answer[7]++;
					}
				}
				catch(SocketException)
				{
					// RCODE 3 (name error) when resolution fails.
					answer[3] |= 3;
				}
				Log(String.Format("DNS {0}: {1} adres(sen)", String.Join(".", labels), answer[7]));
			}
			catch(Exception)
			{
				Log("DNS vraag niet te lezen");
				return;
			}
			// UDP header from port 53 to the asking port; the length covers header and answer, and
			// SendIp fills the checksum at offset 6.
			List<byte> udp = new List<byte> { 0, 53, (byte)(iPort >> 8), (byte)iPort, (byte)((answer.Count + 8) >> 8), (byte)(answer.Count + 8), 0, 0 };
			udp.AddRange(answer);
			lock(m_lock)
			{
				// The link may have dropped during resolution.
				if(m_bConnected) SendIp(17, LOCAL_ADDRESS, terminal, udp, 6);
			}
		}
		internal void Remove(CConnection connection)
		{
			foreach(KeyValuePair<string, CConnection> pair in m_connections)
			{
				if(pair.Value == connection)
				{
					m_connections.Remove(pair.Key);
					break;
				}
			}
			if(m_connections.Count == 0 && m_bConnected) SetState(pppIOState.PPP_IO_STATE_IDLE);
		}
		// IP datagram naar de terminal, met de checksum van het transport (pseudo header) en van IP
		internal void SendIp(byte protocol, byte[] source, byte[] destination, List<byte> transport, int iChecksum)
		{
			// The pseudo header (addresses, zero, protocol, length) and the transport data are
			// summed while its checksum field is still zero; the result goes in at iChecksum.
			List<byte> pseudo = new List<byte>(source);
			pseudo.AddRange(destination);
			pseudo.AddRange(new byte[] { 0, protocol, (byte)(transport.Count >> 8), (byte)transport.Count });
			pseudo.AddRange(transport);
			ushort sum = Checksum(pseudo);
			transport[iChecksum] = (byte)(sum >> 8);
			transport[iChecksum + 1] = (byte)sum;
			int iLength = transport.Count + 20;
			m_iIpID++;
			// Version 4 with a 20-byte header, don't-fragment set, TTL 64; the header checksum is
			// taken before the data is appended.
			List<byte> packet = new List<byte> { 0x45, 0, (byte)(iLength >> 8), (byte)iLength, (byte)(m_iIpID >> 8), (byte)m_iIpID, 0x40, 0, 64, protocol, 0, 0 };
			packet.AddRange(source);
			packet.AddRange(destination);
			sum = Checksum(packet);
			packet[10] = (byte)(sum >> 8);
			packet[11] = (byte)sum;
			packet.AddRange(transport);
			SendFrame(PROTO_IP, packet);
		}
		protected static ushort Checksum(List<byte> data)
		{
			uint sum = 0;
			// 16-bit big-endian words, an odd last byte padded with zero, carries folded back,
			// then the complement.
			for(int i = 0; i < data.Count; i += 2) sum += (uint)(data[i] << 8 | (i + 1 < data.Count ? data[i + 1] : 0));
			while(sum >> 16 != 0) sum = (sum & 0xFFFF) + (sum >> 16);
			return (ushort)~sum;
		}
		internal static byte[] BigEndian(uint value)
		{
			return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
		}
		protected static byte[] Slice(byte[] data, int iStart, int iCount)
		{
			byte[] slice = new byte[Math.Max(0, iCount)];
			Array.Copy(data, iStart, slice, 0, slice.Length);
			return slice;
		}

		protected void SendControl(ushort proto, byte code, byte id, IEnumerable<byte> data)
		{
			List<byte> packet = new List<byte> { code, id, 0, 0 };
			packet.AddRange(data);
			// The length counts code, id, length and data.
			packet[2] = (byte)(packet.Count >> 8);
			packet[3] = (byte)packet.Count;
			SendFrame(proto, packet);
		}
		protected void SendFrame(ushort proto, IEnumerable<byte> packet)
		{
			List<byte> frame = new List<byte> { 0xFF, 0x03, (byte)(proto >> 8), (byte)proto };
			frame.AddRange(packet);
			// Complemented FCS, appended low byte first.
			ushort fcs = (ushort)~Fcs(frame);
			frame.Add((byte)fcs);
			frame.Add((byte)(fcs >> 8));
			List<byte> data = new List<byte>(frame.Count * 2) { 0x7E };
			foreach(byte b in frame)
			{
				// Escapes the flag, the escape byte and every control byte.
				if(b == 0x7E || b == 0x7D || b < 0x20)
				{
					data.Add(0x7D);
					data.Add((byte)(b ^ 0x20));
				}
				else data.Add(b);
			}
			data.Add(0x7E);
			try
			{
				SerialOut handler = m_serialOut;
				if(handler != null) handler(data);
			}
			catch(Exception e)
			{
				Log(String.Format("Fout bij schrijven naar terminal: {0}", e.Message));
			}
		}

		// Logregel met tijd in LOG\LG<datum>.LOG
		public void Log(string text)
		{
			lock(m_logLock)
			{
				try
				{
					// The file is opened on first use; it only moves to a new day when LogRotate
					// is called.
					if(m_log == null) LogRotate();
					m_log.WriteLine("{0:HH:mm:ss.fff} {1}", DateTime.Now, text);
				}
				catch(Exception)
				{
					// Loggen mag de verbinding niet storen
				}
			}
		}
		// Naar het bestand van vandaag; bestanden ouder dan zeven dagen verwijderen
		public void LogRotate()
		{
			lock(m_logLock)
			{
				if(m_log != null) m_log.Close();
				m_log = null;
				string szDir = String.Format("{0}\\LOG", Application.StartupPath);
				Directory.CreateDirectory(szDir);
				m_log = new StreamWriter(new FileStream(String.Format("{0}\\LG{1:yyyyMMdd}.LOG", szDir, DateTime.Today), FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
				m_log.AutoFlush = true;
				foreach(FileInfo file in new DirectoryInfo(szDir).GetFiles("LG*.LOG"))
				{
					DateTime date;
					// The age comes from the date in the name, not from the file time; names
					// without a valid date stay.
					if(file.Name.Length >= 10 && DateTime.TryParseExact(file.Name.Substring(2, 8), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
					   && date < DateTime.Today.AddDays(-7)) file.Delete();
				}
			}
		}
	}
}

/*
 * Plays the terminal at the far end of CPPP's serial link. Packets are wrapped in frames with FCS
 * and escaping and passed to SerialIn. Every frame CPPP writes is decoded, checked and queued, and
 * the Expect methods take from that queue with a timeout, skipping frames of other protocols.
 * State changes are added to the list under a lock, since they may arrive on another thread.
 * Further helpers build and read IPv4 and TCP packets, and LinkUp runs the negotiation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Klantkaart;
using Xunit;

// The terminal's side of the PPP link: frames into CPPP.SerialIn, CPPP's frames read from m_serialOut.
public class Terminal
{
    public const ushort LCP = 0xC021, IPCP = 0x8021, IP = 0x0021;
    public readonly CPPP m_ppp;
    public readonly List<pppIOState> m_states = new List<pppIOState>();
    readonly BlockingCollection<byte[]> m_frames = new BlockingCollection<byte[]>();

    public Terminal(CPPP ppp)
    {
        m_ppp = ppp;
        // Decoding inside the handler means every frame CPPP sends must pass the checks in Decode,
        // even frames no test waits for.
        ppp.m_serialOut += data => { m_frames.Add(Decode(data)); return true; };
        ppp.m_ioStateChanged += state => { lock (m_states) m_states.Add(state); };
    }
    public Terminal() : this(new CPPP(null)) { }

    /// <summary>
    /// The FCS-16 of RFC 1662: reversed polynomial 0x8408, starting value 0xFFFF, each byte taken
    /// lowest bit first.
    /// </summary>
    public static ushort Fcs(IEnumerable<byte> data)
    {
        ushort fcs = 0xFFFF;
        foreach (byte b in data)
            for (int i = 0, v = b; i < 8; i++, v >>= 1)
                fcs = (ushort)(((fcs ^ v) & 1) != 0 ? (fcs >> 1) ^ 0x8408 : fcs >> 1);
        return fcs;
    }
    // A whole frame, escaped as RFC 1662 asks; the FCS is spoilt when badFcs is set
    public static List<byte> Encode(ushort proto, byte[] packet, bool badFcs = false)
    {
        var frame = new List<byte> { 0xFF, 0x03, (byte)(proto >> 8), (byte)proto };
        frame.AddRange(packet);
        // The complement is sent low byte first, and flipping bit 0 spoils it for the bad-FCS
        // cases.
        ushort fcs = (ushort)(~Fcs(frame) ^ (badFcs ? 1 : 0));
        frame.Add((byte)fcs);
        frame.Add((byte)(fcs >> 8));
        var data = new List<byte> { 0x7E };
        // Every byte below 0x20 is escaped, along with the flag and escape bytes, so 0x7E is sent
        // as 7D 5E.
        foreach (byte b in frame)
            data.AddRange(b < 0x20 || b == 0x7D || b == 0x7E ? new[] { (byte)0x7D, (byte)(b ^ 0x20) } : new[] { b });
        data.Add(0x7E);
        return data;
    }
    // Every byte CPPP sends is checked: flags, escapes, FCS, address and control
    static byte[] Decode(List<byte> data)
    {
        Assert.Equal(0x7E, data[0]);
        Assert.Equal(0x7E, data[data.Count - 1]);
        var frame = new List<byte>();
        for (int i = 1; i < data.Count - 1; i++)
        {
            Assert.True(data[i] >= 0x20 && data[i] != 0x7E || data[i] == 0x7D);
            frame.Add(data[i] == 0x7D ? (byte)(data[++i] ^ 0x20) : data[i]);
        }
        // Running the FCS over a frame together with its sent FCS leaves the fixed value 0xF0B8
        // when the frame is intact.
        Assert.Equal(0xF0B8, Fcs(frame));
        Assert.Equal(new byte[] { 0xFF, 0x03 }, frame.Take(2));
        // Drops the address and control bytes and the two FCS bytes, leaving the protocol and the
        // packet.
        return frame.Skip(2).Take(frame.Count - 4).ToArray();
    }

    public void Send(ushort proto, byte[] packet) { m_ppp.SerialIn(Encode(proto, packet)); }
    public static byte[] Control(byte code, byte id, params byte[] data)
    {
        // The length includes the 4-byte header, so Control(5, 22) gives the packet 5, 22, 0, 4.
        return new[] { code, id, (byte)((data.Length + 4) >> 8), (byte)(data.Length + 4) }.Concat(data).ToArray();
    }
    // The next frame of that protocol (and code, for LCP and IPCP), skipping others; its packet
    public byte[] Expect(ushort proto, int code = -1, int timeout = 5000)
    {
        byte[] frame;
        while (m_frames.TryTake(out frame, timeout))
        {
            // frame[2] is the first packet byte, which is the code for LCP and IPCP. The result
            // drops the two protocol bytes.
            if ((frame[0] << 8 | frame[1]) == proto && (code < 0 || frame[2] == code)) return frame.Skip(2).ToArray();
        }
        throw new Exception(string.Format("no frame {0:X4} code {1}", proto, code));
    }
    public bool Silent(int timeout = 500)
    {
        byte[] frame;
        return !m_frames.TryTake(out frame, timeout);
    }

    public static readonly byte[] TerminalAddress = { 10, 64, 64, 2 }, LocalAddress = { 10, 64, 64, 1 }, LoopBack = { 127, 0, 0, 1 };
    static ushort Sum(IEnumerable<byte> data)
    {
        var bytes = data.ToArray();
        uint sum = 0;
        // A ones-complement sum of big-endian 16-bit words, with an odd last byte counted as a
        // high byte and carries folded back in.
        for (int i = 0; i < bytes.Length; i++) sum += (uint)(i % 2 == 0 ? bytes[i] << 8 : bytes[i]);
        while (sum >> 16 != 0) sum = (sum & 0xFFFF) + (sum >> 16);
        return (ushort)sum;
    }
    // An IPv4 datagram from the terminal; CPPP does not check the terminal's checksums
    public void Ip(byte protocol, byte[] destination, byte[] transport)
    {
        int length = transport.Length + 20;
        Send(IP, new byte[] { 0x45, 0, (byte)(length >> 8), (byte)length, 0, 0, 0x40, 0, 64, protocol, 0, 0 }
            .Concat(TerminalAddress).Concat(destination).Concat(transport).ToArray());
    }
    public void Tcp(int port, byte[] destination, int destinationPort, uint seq, uint ack, byte flags, byte[] payload = null, int window = 65535, params byte[] options)
    {
        // The data offset counts 32-bit words: five for the fixed header plus the options, which
        // must fill whole words.
        var segment = new byte[] { (byte)(port >> 8), (byte)port, (byte)(destinationPort >> 8), (byte)destinationPort }
            .Concat(BigEndian(seq)).Concat(BigEndian(ack))
            .Concat(new byte[] { (byte)((5 + options.Length / 4) << 4), flags, (byte)(window >> 8), (byte)window, 0, 0, 0, 0 })
            .Concat(options).Concat(payload ?? new byte[0]);
        Ip(6, destination, segment.ToArray());
    }
    public static byte[] BigEndian(uint value) { return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value }; }
    public static uint Number(byte[] data, int offset) { return (uint)(data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3]); }
    // The next datagram to the terminal, its IP and transport checksums checked; the transport part
    public byte[] ExpectIp(byte protocol, int timeout = 5000)
    {
        byte[] packet = Expect(IP, -1, timeout);
        // A header with a correct checksum sums to 0xFFFF, checksum field included.
        Assert.Equal(0xFFFF, Sum(packet.Take(20)));
        Assert.Equal(protocol, packet[9]);
        Assert.Equal(TerminalAddress, packet.Skip(16).Take(4));
        byte[] transport = packet.Skip(20).ToArray();
        // The pseudo-header: source and destination address, a zero byte, the protocol and the
        // transport length.
        var pseudo = packet.Skip(12).Take(8).Concat(new byte[] { 0, protocol, (byte)(transport.Length >> 8), (byte)transport.Length });
        Assert.Equal(0xFFFF, Sum(pseudo.Concat(transport)));
        return transport;
    }
    public static byte Flags(byte[] segment) { return segment[13]; }
    /// <summary>
    /// The high nibble of byte 12 is the data offset in words, so an offset of 5 skips 20 header
    /// bytes.
    /// </summary>
    public static byte[] Payload(byte[] segment) { return segment.Skip((segment[12] >> 4) * 4).ToArray(); }

    // LCP and IPCP as a terminal negotiates them, up to an open link
    public void LinkUp()
    {
        // Configure-Request with MRU 1500, ACCM 0 and magic number 1, 2, 3, 4. CPPP must send its
        // own request and Ack these options unchanged.
        Send(LCP, Control(1, 1, 1, 4, 0x05, 0xDC, 2, 6, 0, 0, 0, 0, 5, 6, 1, 2, 3, 4));
        byte[] request = Expect(LCP, 1);
        Assert.Equal(Control(2, 1, 1, 4, 0x05, 0xDC, 2, 6, 0, 0, 0, 0, 5, 6, 1, 2, 3, 4), Expect(LCP, 2));
        // Acknowledges CPPP's request by sending it back with the code changed to 2.
        request[0] = 2;
        Send(LCP, request);
        byte[] ipcpRequest = Expect(IPCP, 1);
        Assert.Equal(new byte[] { 3, 6, 10, 64, 64, 1 }, ipcpRequest.Skip(4));
        Send(IPCP, Control(1, 2, 3, 6, 0, 0, 0, 0, 129, 6, 0, 0, 0, 0));
        byte[] nak = Expect(IPCP, 3);
        Assert.Equal(new byte[] { 3, 6, 10, 64, 64, 2, 129, 6, 10, 64, 64, 1 }, nak.Skip(4));
        Send(IPCP, Control(1, 3, nak.Skip(4).ToArray()));
        Assert.Equal(3, Expect(IPCP, 2)[1]);
        ipcpRequest[0] = 2;
        Send(IPCP, ipcpRequest);
        Assert.True(m_ppp.IsConnected);
    }
}

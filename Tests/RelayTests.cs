/*
 * Runs CPPP's TCP relay end to end. The terminal's segments go into CPPP as PPP frames, and a
 * loopback TcpListener plays the remote server or proxy. The tests cover ordered and repeated
 * data, segment sizes set by MSS and window, resending of unacknowledged bytes, FIN and RST, HTTP
 * CONNECT and SOCKS5 set-up, and a DNS answer. Proxy settings live in the shared CSettings, so
 * each test sets them first.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Klantkaart;
using Xunit;

// CSettings is shared with FormTests: one collection, so they run one after another.
[CollectionDefinition("CSettings")]
public class SettingsCollection { }

[Collection("CSettings")]
public class RelayTests
{
    const byte FIN = 1, SYN = 2, RST = 4, PSH = 8, ACK = 16;

    static void Proxy(bool use, string type = "Default", int port = 0, bool auth = false)
    {
        CSettings.UseProxyServer = use;
        CSettings.ProxyType = type;
        CSettings.ProxyServerAddress = "localhost";
        CSettings.ProxyServerPort = port;
        CSettings.UseProxyAuthentication = auth;
        CSettings.ProxyServerUsername = "user";
        CSettings.ProxyServerPassword = "pass";
    }
    static TcpListener Listen(out int port)
    {
        // Port 0 lets the system pick a free port, which is then read back from the bound
        // endpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        return listener;
    }
    static byte[] Read(NetworkStream stream, int count)
    {
        var data = new byte[count];
        // Read may return fewer bytes than asked for, so it loops until count bytes have arrived.
        for (int i = 0; i < count; ) i += stream.Read(data, i, count - i);
        return data;
    }
    /// <summary>
    /// Reads one byte at a time so that nothing after the blank line ending the header is consumed.
    /// </summary>
    static string Header(NetworkStream stream)
    {
        string header = "";
        while (!header.EndsWith("\r\n\r\n")) header += (char)stream.ReadByte();
        return header;
    }
    static void Write(NetworkStream stream, string text) { stream.Write(Encoding.ASCII.GetBytes(text), 0, text.Length); }
    // SYN from terminal port 40000 (MSS 100, window 150); the SYN-ACK's sequence number
    static uint Open(Terminal terminal, int port)
    {
        // The trailing 2, 4, 0, 100 is the MSS option, and that one option word makes the data
        // offset 6.
        terminal.Tcp(40000, Terminal.LoopBack, port, 1000, 0, SYN, null, 150, 2, 4, 0, 100);
        byte[] synAck = terminal.ExpectIp(6);
        Assert.Equal(SYN | ACK, Terminal.Flags(synAck));
        // The SYN uses one sequence number, so CPPP must acknowledge 1000 + 1.
        Assert.Equal(1001u, Terminal.Number(synAck, 8));
        terminal.Tcp(40000, Terminal.LoopBack, port, 1001, Terminal.Number(synAck, 4) + 1, ACK, null, 150);
        // CPPP's initial sequence number plus one, which is the number its first data byte will
        // carry.
        return Terminal.Number(synAck, 4) + 1;
    }

    [Fact]
    public void SessionRelaysBothWaysAndCloses()
    {
        Proxy(false);
        int port;
        var server = Listen(out port);
        var terminal = new Terminal();
        terminal.LinkUp();
        uint seq = Open(terminal, port);
        var socket = server.AcceptTcpClient();
        var stream = socket.GetStream();

        // In order: written and ACKed; repeated: not written, ACK of what is expected
        terminal.Tcp(40000, Terminal.LoopBack, port, 1001, seq, PSH | ACK, Encoding.ASCII.GetBytes("hello"), 150);
        Assert.Equal(1006u, Terminal.Number(terminal.ExpectIp(6), 8));
        terminal.Tcp(40000, Terminal.LoopBack, port, 1001, seq, PSH | ACK, Encoding.ASCII.GetBytes("hello"), 150);
        Assert.Equal(1006u, Terminal.Number(terminal.ExpectIp(6), 8));
        terminal.Tcp(40000, Terminal.LoopBack, port, 1006, seq, PSH | ACK, Encoding.ASCII.GetBytes("!"), 150);
        // Reading exactly six bytes shows that the repeated "hello" was not written twice.
        Assert.Equal("hello!", Encoding.ASCII.GetString(Read(stream, 6)));

        // Within MSS 100 and window 150; unACKed bytes are sent again
        var answer = Enumerable.Range(0, 250).Select(i => (byte)i).ToArray();
        stream.Write(answer, 0, answer.Length);
        // Segments with no payload, such as bare ACKs, are skipped until the first data segment,
        // which holds 100 bytes (the MSS).
        while (Terminal.Payload(terminal.ExpectIp(6)).Length == 0) { }
        byte[] second = terminal.ExpectIp(6);
        Assert.Equal(seq + 100, Terminal.Number(second, 4));
        // The window of 150 leaves room for only 50 more bytes after the first 100, and Silent
        // confirms that nothing more goes out until an ACK arrives.
        Assert.Equal(50, Terminal.Payload(second).Length);
        Assert.True(terminal.Silent());
        // With no ACK, both segments are sent again starting from seq within six seconds.
        Assert.Equal(seq, Terminal.Number(terminal.ExpectIp(6, 6000), 4));
        Assert.Equal(seq + 100, Terminal.Number(terminal.ExpectIp(6), 4));
        // Acknowledging 150 bytes opens the window for the last 100. The terminal's own sequence
        // is now 1007, after the six bytes it sent.
        terminal.Tcp(40000, Terminal.LoopBack, port, 1007, seq + 150, ACK, null, 150);
        byte[] third = terminal.ExpectIp(6);
        Assert.Equal(answer.Skip(150).Take(100), Terminal.Payload(third));
        terminal.Tcp(40000, Terminal.LoopBack, port, 1007, seq + 250, ACK, null, 150);

        // The server's close sends a FIN; the terminal's FIN ends the connection
        socket.Client.Shutdown(SocketShutdown.Send);
        byte[] fin = terminal.ExpectIp(6);
        Assert.Equal(FIN | ACK, Terminal.Flags(fin));
        // CPPP's FIN used sequence number seq + 250, so the terminal acknowledges seq + 251. Its
        // own FIN at 1007 is acknowledged with 1008.
        terminal.Tcp(40000, Terminal.LoopBack, port, 1007, seq + 251, FIN | ACK, null, 150);
        Assert.Equal(1008u, Terminal.Number(terminal.ExpectIp(6), 8));
        Assert.Equal(0, stream.Read(new byte[1], 0, 1));
        Assert.Equal(new[] { pppIOState.PPP_IO_STATE_SENDING, pppIOState.PPP_IO_STATE_WRITING_NOTIFY, pppIOState.PPP_IO_STATE_READING_NOTIFY,
            pppIOState.PPP_IO_STATE_WRITING_REPRINT_NOTIFY, pppIOState.PPP_IO_STATE_READING_NOTIFY, pppIOState.PPP_IO_STATE_IDLE },
            terminal.m_states.Skip(2).ToArray());
        server.Stop();
    }

    [Fact]
    public void ResetsForClosedPortsAndFromTheTerminal()
    {
        Proxy(false);
        int port;
        var server = Listen(out port);
        var terminal = new Terminal();
        terminal.LinkUp();
        Open(terminal, port);
        var stream = server.AcceptTcpClient().GetStream();
        // A reset from the terminal must close the server's connection, which then reads end of
        // stream.
        terminal.Tcp(40000, Terminal.LoopBack, port, 1001, 0, RST);
        Assert.Equal(0, stream.Read(new byte[1], 0, 1));
        server.Stop();

        // Once the listener has stopped, a SYN to its port is answered with RST|ACK, acknowledging
        // 5000 + 1 for the SYN.
        terminal.Tcp(40001, Terminal.LoopBack, port, 5000, 0, SYN);
        byte[] reset = terminal.ExpectIp(6);
        Assert.Equal(RST | ACK, Terminal.Flags(reset));
        Assert.Equal(5001u, Terminal.Number(reset, 8));
    }

    [Fact]
    public void HttpAndSocks5ProxiesAreSpokenToAndARefusalResets()
    {
        int port;
        var proxy = Listen(out port);
        var terminal = new Terminal();
        terminal.LinkUp();

        Proxy(true, "Http", port, true);
        terminal.Tcp(40000, Terminal.LoopBack, 7000, 1000, 0, SYN);
        var stream = proxy.AcceptTcpClient().GetStream();
        string request = Header(stream);
        Assert.StartsWith("CONNECT 127.0.0.1:7000 HTTP/1.1\r\n", request);
        Assert.Contains("\r\nProxy-Authorization: Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("user:pass")) + "\r\n", request);
        // Bytes after the 200 header, here "hi", reach the terminal as the first data after the
        // SYN-ACK.
        Write(stream, "HTTP/1.1 200 Connection established\r\n\r\nhi");
        Assert.Equal(SYN | ACK, Terminal.Flags(terminal.ExpectIp(6)));
        Assert.Equal("hi", Encoding.ASCII.GetString(Terminal.Payload(terminal.ExpectIp(6))));

        Proxy(true, "Socks5", port, true);
        terminal.Tcp(40001, Terminal.LoopBack, 7001, 1000, 0, SYN);
        stream = proxy.AcceptTcpClient().GetStream();
        // SOCKS5 under RFC 1928: version 5 offers one method, 2 for username and password, and the
        // reply picks it. The RFC 1929 sub-negotiation then sends version 1 with the user and
        // password, each prefixed by its length.
        Assert.Equal(new byte[] { 5, 1, 2 }, Read(stream, 3));
        stream.Write(new byte[] { 5, 2 }, 0, 2);
        Assert.Equal(new byte[] { 1, 4, (byte)'u', (byte)'s', (byte)'e', (byte)'r', 4, (byte)'p', (byte)'a', (byte)'s', (byte)'s' }, Read(stream, 11));
        stream.Write(new byte[] { 1, 0 }, 0, 2);
        Assert.Equal(new byte[] { 5, 1, 0, 1, 127, 0, 0, 1, 7001 >> 8, 7001 & 0xFF }, Read(stream, 10));
        stream.Write(new byte[] { 5, 0, 0, 1, 127, 0, 0, 1, 0, 1 }, 0, 10);
        Assert.Equal(SYN | ACK, Terminal.Flags(terminal.ExpectIp(6)));

        Proxy(true, "Http", port, false);
        terminal.Tcp(40002, Terminal.LoopBack, 7002, 1000, 0, SYN);
        stream = proxy.AcceptTcpClient().GetStream();
        Assert.DoesNotContain("Proxy-Authorization", Header(stream));
        // A refusal turns into RST|ACK to the terminal instead of a SYN-ACK.
        Write(stream, "HTTP/1.1 403 Forbidden\r\n\r\n");
        Assert.Equal(RST | ACK, Terminal.Flags(terminal.ExpectIp(6)));
        Proxy(false);
        proxy.Stop();
    }

    [Fact]
    public void DnsQueryOfTheLinkAddressIsAnswered()
    {
        var terminal = new Terminal();
        terminal.LinkUp();
        // A standard query with id 0x1234 and recursion desired, for the single label localhost,
        // type A, class IN.
        var query = new byte[] { 0x12, 0x34, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0, 9 }.Concat(Encoding.ASCII.GetBytes("localhost")).Concat(new byte[] { 0, 0, 1, 0, 1 }).ToArray();
        // UDP from port 12345 to port 53 at the link's own address. The length includes the 8-byte
        // header, and the checksum is left at zero.
        terminal.Ip(17, Terminal.LocalAddress, new byte[] { 0x30, 0x39, 0, 53, 0, (byte)(query.Length + 8), 0, 0 }.Concat(query).ToArray());
        byte[] udp = terminal.ExpectIp(17);
        Assert.Equal(new byte[] { 0, 53, 0x30, 0x39 }, udp.Take(4));
        byte[] answer = udp.Skip(8).ToArray();
        // The answer keeps the id and sets flags 0x8180 with one question and one answer. The
        // record ends with the four address bytes 127.0.0.1.
        Assert.Equal(new byte[] { 0x12, 0x34, 0x81, 0x80, 0, 1, 0, 1 }, answer.Take(8));
        Assert.Equal(new byte[] { 127, 0, 0, 1 }, answer.Skip(answer.Length - 4));
    }
}

/*
 * Exercises CPPP's PPP side through Terminal: negotiation, framing and FCS, option rejection,
 * echo, the reject replies and termination. Codes follow RFC 1661: 1 Configure-Request, 2 Ack, 4
 * Reject, 5 and 6 Terminate-Request and Ack, 7 Code-Reject, 8 Protocol-Reject, 9 and 10
 * Echo-Request and Reply.
 */
using System.Linq;
using Klantkaart;
using Xunit;

public class PPPTests
{
    [Fact]
    public void NegotiationBringsLinkUp()
    {
        var terminal = new Terminal();
        terminal.LinkUp();
        Assert.Equal(new[] { pppIOState.PPP_IO_STATE_READING, pppIOState.PPP_IO_STATE_IDLE }, terminal.m_states.ToArray());
    }

    [Fact]
    public void FramesAreTakenInAnyPiecesAndBadFcsIsDropped()
    {
        var terminal = new Terminal();
        // An Echo-Request with a spoilt FCS must be dropped with no reply and no state change.
        terminal.m_ppp.SerialIn(Terminal.Encode(Terminal.LCP, Terminal.Control(9, 1, 0, 0, 0, 0), true));
        Assert.True(terminal.Silent());
        Assert.Empty(terminal.m_states);
        // Two frames in one piece, then a frame split over two pieces
        var data = Terminal.Encode(Terminal.LCP, Terminal.Control(9, 2, 0, 0, 0, 0, 0x7E));
        data.AddRange(Terminal.Encode(Terminal.LCP, Terminal.Control(9, 3, 0, 0, 0, 0)));
        data.AddRange(Terminal.Encode(Terminal.LCP, Terminal.Control(9, 4, 0, 0, 0, 0, 0x7D)));
        // The last five bytes hold only part of the third frame, so CPPP must keep the partial
        // frame until the next call.
        terminal.m_ppp.SerialIn(data.GetRange(0, data.Count - 5));
        terminal.m_ppp.SerialIn(data.GetRange(data.Count - 5, 5));
        // The data bytes 0x7E and 0x7D travel escaped, so they must not end or break the frame.
        // Each reply has its id at index 1 and the echoed byte at index 8, after the four header
        // bytes and the four-byte magic number.
        Assert.Equal(new byte[] { 2, 0x7E }, terminal.Expect(Terminal.LCP, 10).Where((b, i) => i == 1 || i == 8));
        Assert.Equal(3, terminal.Expect(Terminal.LCP, 10)[1]);
        Assert.Equal(new byte[] { 4, 0x7D }, terminal.Expect(Terminal.LCP, 10).Where((b, i) => i == 1 || i == 8));
    }

    [Fact]
    public void UnsupportedOptionsAreRejected()
    {
        var terminal = new Terminal();
        // Authentication (PAP) and protocol-field compression beside MRU
        terminal.Send(Terminal.LCP, Terminal.Control(1, 7, 1, 4, 0x05, 0xDC, 3, 4, 0xC0, 0x23, 7, 2));
        // The Configure-Reject lists only the two refused options and leaves out MRU 1500.
        Assert.Equal(Terminal.Control(4, 7, 3, 4, 0xC0, 0x23, 7, 2), terminal.Expect(Terminal.LCP, 4));
        // IP compression beside an address that is Nak'ed: only the reject is sent
        terminal.Send(Terminal.IPCP, Terminal.Control(1, 8, 3, 6, 0, 0, 0, 0, 2, 6, 0, 0x2D, 0x0F, 1));
        // Under RFC 1661 a Reject goes first, so the zero address that would be Nak'ed is not
        // answered yet.
        Assert.Equal(Terminal.Control(4, 8, 2, 6, 0, 0x2D, 0x0F, 1), terminal.Expect(Terminal.IPCP, 4));
        Assert.False(terminal.m_ppp.IsConnected);
    }

    [Fact]
    public void EchoUnknownCodesProtocolsAndTerminate()
    {
        var terminal = new Terminal();
        terminal.LinkUp();
        terminal.Send(Terminal.LCP, Terminal.Control(9, 20, 1, 2, 3, 4, 0xAA));
        byte[] reply = terminal.Expect(Terminal.LCP, 10);
        Assert.Equal(20, reply[1]);
        Assert.Equal(0xAA, reply[8]);
        // A protocol that CPPP does not take comes back in a Protocol-Reject that holds its number
        // followed by the whole packet.
        terminal.Send(0x8057, new byte[] { 1, 1, 0, 4 });
        Assert.Equal(new byte[] { 0x80, 0x57, 1, 1, 0, 4 }, terminal.Expect(Terminal.LCP, 8).Skip(4));
        terminal.Send(Terminal.LCP, Terminal.Control(0x20, 21));
        Assert.Equal(Terminal.Control(0x20, 21), terminal.Expect(Terminal.LCP, 7).Skip(4));
        terminal.Send(Terminal.LCP, Terminal.Control(5, 22));
        Assert.Equal(Terminal.Control(6, 22), terminal.Expect(Terminal.LCP, 6));
        Assert.False(terminal.m_ppp.IsConnected);
        Assert.Equal(pppIOState.PPP_IO_STATE_DISCONNECTED, terminal.m_states.Last());
    }
}

public class LogTests
{
    [Fact]
    public void LogRotateMovesToTheDayAndDropsFilesOlderThanAWeek()
    {
        var ppp = new CPPP(null);
        string dir = System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "LOG");
        // Log files are named LG plus the date as yyyyMMdd. The file eight days old must be
        // deleted and the one seven days old kept.
        System.Func<int, string> name = days => System.IO.Path.Combine(dir, "LG" + System.DateTime.Today.AddDays(-days).ToString("yyyyMMdd") + ".LOG");
        System.IO.File.WriteAllText(name(8), "old");
        System.IO.File.WriteAllText(name(7), "week");
        ppp.LogRotate();
        ppp.Log("after rotate");
        Assert.False(System.IO.File.Exists(name(8)));
        Assert.True(System.IO.File.Exists(name(7)));
        using (var reader = new System.IO.StreamReader(new System.IO.FileStream(name(0), System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite)))
            Assert.Contains("after rotate", reader.ReadToEnd());
    }
}

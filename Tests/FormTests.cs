/*
 * Drives the program's forms inside the test process and reads their private controls and fields
 * by reflection. It covers the tray form's start-up and link state, the settings dialog's log view
 * and registry save, and the multiport dialog's slot writes. All of them use the static CSettings,
 * so the collection attribute keeps them from running at the same time as RelayTests.
 */
using System;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Klantkaart;
using Microsoft.Win32;
using Xunit;

// The forms as the program joins them; one class, so they run one after another (CSettings is shared).
[Collection("CSettings")]
public class FormTests
{
    /// <summary>
    /// Reads a private instance field by name. If a control is renamed, GetField returns null and
    /// this call throws, so the test fails at once.
    /// </summary>
    static T Field<T>(object form, string name)
    {
        return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    [Fact]
    public void TrayStartsAndShowsTheLinkState()
    {
        // With auto-detect off and slot 0 empty, the test expects timer1 to stay disabled after
        // Show.
        CSettings.AutoDetect = false;
        CSettings.SerialPort(0, "");
        var tray = new frmSystemTray();
        try
        {
            tray.Show();
            Assert.Same(tray, CSettings.SystemTrayForm);
            Assert.False(Field<Timer>(tray, "timer1").Enabled);
            // The pipe thread does not keep the process alive once the form is closed another way
            Assert.True(((System.Threading.Thread)typeof(frmSystemTray).GetField("m_namedPipeServer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).IsBackground);
            // Bytes from the serial event thread while the UI thread waits for that thread, as closing the port does
            var serialEvent = new System.Threading.Thread(() => Field<CPPP>(tray, "m_ppp").SerialIn(Terminal.Encode(Terminal.LCP, Terminal.Control(1, 1)))) { IsBackground = true };
            serialEvent.Start();
            Assert.True(serialEvent.Join(5000));
            // An LCP Configure-Request fed in on another thread must move the form's m_state to
            // READING, and the handler must return within the five-second join.
            Assert.Equal(pppIOState.PPP_IO_STATE_READING, Field<pppIOState>(tray, "m_state"));
        }
        finally
        {
            // Release the pipe thread as the Close item does, without its balloon
            foreach (string name in new[] { "m_namedPipeServer", "m_this" })
                typeof(frmSystemTray).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // Connect(2000) throws a TimeoutException if no server accepts within two seconds, so
            // the pipe thread must still be listening after the two statics are cleared.
            using (var client = new NamedPipeClientStream(".", "Klantkaart_Pipe")) client.Connect(2000);
            // Cleared so that a later test in the collection does not find this disposed form
            // registered in the shared settings.
            CSettings.SystemTrayForm = null;
            Field<NotifyIcon>(tray, "SystemTrayIcon").Visible = false;
            tray.Dispose();
        }
    }

    [Fact]
    public void SettingsDialogListsTheLogAndSavesOnOk()
    {
        new CPPP(null).Log("line for the support tab");
        var dialog = new frmConfiguration();
        dialog.Show();
        var logFiles = Field<ListBox>(dialog, "lstLogFiles");
        // Selecting today's file, named LG plus yyyyMMdd plus .LOG, fills the content list, and
        // the line logged above must be in it.
        logFiles.SelectedItem = "LG" + DateTime.Today.ToString("yyyyMMdd") + ".LOG";
        Assert.Contains(Field<ListBox>(dialog, "lstLogFileContent").Items.Cast<string>(), line => line.EndsWith("line for the support tab"));

        Field<ComboBox>(dialog, "cmbSerialPort").SelectedItem = "Auto Detect";
        Field<TextBox>(dialog, "txtSupportEmail").Text = "support@example.com";
        Field<TextBox>(dialog, "txtSerialBaud").Text = "19200";
        Field<CheckBox>(dialog, "chkUseProxyServer").Checked = true;
        Field<ComboBox>(dialog, "cmbProxyType").Text = "Socks5";
        Field<TextBox>(dialog, "txtProxyServerPort").Text = "1080";
        // OK saves and closes the dialog. The values land under Software\Klantkaart in the current
        // user's hive: numbers as integers, the ticked box as 1, and the "Auto Detect" choice as
        // AutoDetect 1.
        Field<Button>(dialog, "btnOk").PerformClick();
        Assert.True(dialog.IsDisposed);
        using (var key = Registry.CurrentUser.OpenSubKey("Software\\Klantkaart"))
        {
            Assert.Equal("support@example.com", key.GetValue("SupportEmail"));
            Assert.Equal(19200, key.GetValue("SerialBaud"));
            Assert.Equal(1, key.GetValue("UseProxyServer"));
            Assert.Equal("Socks5", key.GetValue("ProxyType"));
            Assert.Equal(1080, key.GetValue("ProxyServerPort"));
            Assert.Equal(1, key.GetValue("AutoDetect"));
        }
    }

    [Fact]
    public void MultiportStoresTheCheckedPortsInTheSlots()
    {
        CSettings.BuildPortNames();
        string port = CSettings.PortNames().First();
        // Slot 0 holds a name that is not among the built port names and slot 1 holds a real one.
        // After OK, the real port moves up to slot 0 and slot 1 is cleared, because ticked names
        // fill the slots from the start.
        CSettings.SerialPort(0, "gone");
        CSettings.SerialPort(1, port);
        var dialog = new frmMultiport();
        dialog.Show();
        var list = Field<CheckedListBox>(dialog, "lstPorts");
        Assert.Equal(CSettings.PortNames(), list.Items.Cast<string>());
        Assert.True(list.GetItemChecked(0));
        Field<Button>(dialog, "btnOk").PerformClick();
        Assert.Equal(port, CSettings.SerialPort(0));
        Assert.Equal("", CSettings.SerialPort(1));
        dialog.Dispose();
    }
}

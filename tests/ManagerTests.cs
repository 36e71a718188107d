/*
 * Runs Manager windows in this process and the manager exe as child processes. The tests check
 * settings loading and saving, tray and window-message handling, pairing QR codes and the exe's
 * test switches. Setup stops leftover services, cleans the folder and writes a known config, so
 * most tests start from saved settings with Key, Printer and Port. Open records each manager so
 * teardown can dispose its tray icon, timer and show event. It also stops the status timer, so a
 * test's own status text is not replaced. Checks that involve the service poll with Ui.Pump until
 * health answers with the expected key.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using NUnit.Framework;
using static Programs;

/// <summary>ObleRex.exe: the settings window's buttons and tray menu under Xvfb, and its switches.</summary>
[NonParallelizable]
public class ManagerTests
{
    /// <summary>
    /// Every manager opened in a test, including several within one test, so teardown disposes all
    /// of them.
    /// </summary>
    readonly List<Manager> opened = new List<Manager>();
    Manager m;
    [SetUp] public void Fresh() { StopServices(); Clean(); Config(); }
    [TearDown] public void Close()
    {
        foreach (var form in opened) Dispose(form);
        opened.Clear(); StopServices();
    }
    /// <summary>A shown manager; its 5 s status poll is stopped so that it does not overwrite what a job shows.</summary>
    Manager Open(bool startup = false, bool interactive = false)
    {
        m = new Manager(startup, interactive); opened.Add(m); Ui.Get<System.Windows.Forms.Timer>(m, "timer").Stop(); m.Show(); Application.DoEvents(); return m;
    }
    T Field<T>(string name) { return Ui.Get<T>(m, name); }
    /// <summary>
    /// First throws if the tray menu has no item with this text.
    /// </summary>
    void Menu(string text) { Field<NotifyIcon>("tray").ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == text).PerformClick(); }
    /// <summary>
    /// ZXing reads the QR code in the bitmap back to its text.
    /// </summary>
    static string Decode(Bitmap image) { return new ZXing.BarcodeReader().Decode(image).Text; }

    [Test] public void Start_NewKeyOrSavedSettingsAndInstalledPrinters()
    {
        // Without a config file the manager makes fresh settings.
        File.Delete(InFolder("config.json"));
        Open();
        Assert.AreEqual("SOLSANIX · Etiket Yazdırma", m.Text);
        // A new key is 32 lowercase hex characters.
        StringAssert.IsMatch("^[0-9a-f]{32}$", Field<TextBox>("key").Text);
        // The default host is not a loopback address.
        StringAssert.DoesNotStartWith("127.", Field<TextBox>("host").Text);
        CollectionAssert.AreEqual(PrinterSettings.InstalledPrinters, Field<ComboBox>("printer").Items);
        Assert.IsTrue(Field<NotifyIcon>("tray").Visible);
        // A saved config on Port + 5 in LABEL mode is then loaded into every field; LABEL is the
        // mode list's second entry.
        Config(Port + 5, mode: "LABEL");
        Open();
        Assert.AreEqual(Port + 5, Field<NumericUpDown>("port").Value);
        Assert.AreEqual(Key, Field<TextBox>("key").Text);
        Assert.AreEqual("127.0.0.1", Field<TextBox>("host").Text);
        Assert.AreEqual(Printer, Field<ComboBox>("printer").Text);
        Assert.AreEqual(1, Field<ComboBox>("mode").SelectedIndex);
    }

    [Test] public void Start_ASecondStartShowsTheFirstWindow()
    {
        // interactive creates the named show event. The window is hidden and the poll timer
        // restarted, then setting that event imitates a second start.
        Open(interactive: true).Hide(); Ui.Get<System.Windows.Forms.Timer>(m, "timer").Start();
        using (var show = EventWaitHandle.OpenExisting(@"Local\SolsaNixPrintShow")) show.Set();
        // The message loop keeps running until the manager shows itself, failing after 20 s.
        Ui.Pump(() => m.Visible);
    }

    [Test] public void RefreshPrinters_KeepsTheSelectedOne()
    {
        Open(); var printer = Field<ComboBox>("printer");
        // A stale entry that is not an installed printer is dropped on refresh, and the selected
        // printer stays selected.
        printer.Items.Add("Eski yazıcı");
        Ui.Click(m, "Yazıcıları yenile");
        CollectionAssert.AreEqual(PrinterSettings.InstalledPrinters, printer.Items);
        Assert.AreEqual(Printer, printer.Text);
        // If the stale entry itself is selected, refresh falls back to the first printer, and the
        // status says the previous one is not installed.
        printer.Items.Add("Eski yazıcı"); printer.SelectedItem = "Eski yazıcı";
        Ui.Click(m, "Yazıcıları yenile");
        Assert.AreEqual(0, printer.SelectedIndex);
        StringAssert.StartsWith("Önceki yazıcı yüklü değil", Field<Label>("status").Text);
    }

    [Test] public void Save_WritesTheSettingsTheRunEntryAndStartsTheService()
    {
        Open(); var status = Field<Label>("status");
        Field<TextBox>("key").Text = Key + "-yeni"; Field<ComboBox>("mode").SelectedIndex = 1; Field<CheckBox>("automatic").Checked = true;
        Ui.Click(m, "Kaydet");
        // Saving finishes later; the status starts with Kaydedildi once it is done.
        Ui.Pump(() => status.Text.StartsWith("Kaydedildi"));
        var saved = Json.Deserialize<ManagerConfig>(File.ReadAllText(InFolder("config.json")));
        Assert.AreEqual(new object[] { Key + "-yeni", "LABEL", Port, Printer, "127.0.0.1" }, new object[] { saved.ApiKey, saved.Mode, saved.Port, saved.Printer, saved.Host });
        // With the box checked, a Run value under the current user starts the exe with --tray.
        using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            Assert.AreEqual("\"" + InFolder("ObleRex.exe") + "\" --tray", run.GetValue("ObleRex"));
        // The service restarted by the save accepts the new key.
        Ui.Pump(() => Answers(Key + "-yeni"));
        // The status is cleared so the next wait sees the second save, not the first.
        Field<CheckBox>("automatic").Checked = false; status.Text = "";
        Ui.Click(m, "Kaydet");
        Ui.Pump(() => status.Text.StartsWith("Kaydedildi"));
        // Unchecking the box removes the Run value.
        using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) Assert.IsNull(run.GetValue("ObleRex"));
    }

    [Test] public void Save_RefusesShortKeyNoPrinterAndBadHost()
    {
        Open();
        // Five single faults: a 12-character key under the 16-character minimum, no printer, a
        // host with a port, a host with a path, and a blank host.
        var wrong = new Action[] { () => Field<TextBox>("key").Text = "kısa-anahtar", () => Field<ComboBox>("printer").SelectedIndex = -1, () => Field<TextBox>("host").Text = "10.0.0.1:80", () => Field<TextBox>("host").Text = "pc/yazici", () => Field<TextBox>("host").Text = " " };
        foreach (var change in wrong)
        {
            // Valid values are restored before each change, so exactly one input is wrong per
            // attempt.
            Field<TextBox>("key").Text = Key; Field<TextBox>("host").Text = "127.0.0.1"; Field<ComboBox>("printer").SelectedItem = Printer;
            change();
            StringAssert.Contains("IP/ad, yazıcı ve en az 16 karakter API anahtarı gerekli.", Ui.Answer(() => Ui.Click(m, "Kaydet")));
        }
        // No refused save touched the config file written in setup.
        Assert.AreEqual(Key, Json.Deserialize<ManagerConfig>(File.ReadAllText(InFolder("config.json"))).ApiKey);
    }

    [Test] public void Start_RunsTheServiceBesideItWithItsLog()
    {
        // Starting without saved settings first writes them, then runs the service, which logs its
        // ready line with the port to service.log.
        File.Delete(InFolder("config.json"));
        Open(); Field<TextBox>("host").Text = "127.0.0.1"; Field<NumericUpDown>("port").Value = Port;
        Ui.Click(m, "Başlat");
        Assert.IsTrue(File.Exists(InFolder("config.json")));
        // The service answering with the generated key shows it runs on the settings just written.
        Ui.Pump(() => Answers(Field<TextBox>("key").Text));
        Ui.Pump(() => File.Exists(InFolder("service.log")) && File.ReadAllText(InFolder("service.log")).Contains("SOLSANIX baskı servisi hazır. Port: " + Port));
    }

    [Test] public void Qr_ShowsThePairingOfTheSavedSettingsOnly()
    {
        Open(); string payload = null;
        // The dialog's picture is decoded and the dialog closed by hand, because act replaces the
        // default answer.
        Ui.Answer(() => Ui.Click(m, "QR kodu göster"), act: dialog => { payload = Decode((Bitmap)dialog.Controls.OfType<PictureBox>().First().Image); dialog.Close(); });
        var pairing = Json.Deserialize<Dictionary<string, object>>(payload);
        // The payload carries the saved settings: mode A4 comes from setup's config, and pair is
        // true.
        Assert.AreEqual(new object[] { "solsanix.print.v1", "127.0.0.1", Port, Printer, Key, "A4", true }, new[] { "app", "host", "port", "printer", "key", "mode", "pair" }.Select(k => pairing[k]).ToArray());
        // An unsaved port change makes the manager refuse the QR code, so the code matches what is
        // saved.
        Field<NumericUpDown>("port").Value = Port + 1;
        StringAssert.Contains("QR koddan önce ayarları Kaydet düğmesiyle kaydedin.", Ui.Answer(() => Ui.Click(m, "QR kodu göster")));
    }

    [Test] public void TestConnection_ShowsTheServicesAnswer()
    {
        using (Service())
        {
            // The status shows the service's health message with the configured printer.
            Open(); Ui.Click(m, "Bağlantıyı test et");
            Ui.Pump(() => Field<Label>("status").Text == "Servis hazır · " + Printer);
        }
    }

    [Test] public void Designer_OpensFromTheManager()
    {
        Open();
        // The designer opens as a modal dialog; its caption appears in the captured text, and
        // Cancel closes it.
        StringAssert.Contains("SOLSANIX · Etiket Tasarımı", Ui.Answer(() => Ui.Click(m, "Etiket tasarımı"), DialogResult.Cancel));
    }

    [Test] public void Key_ShowHideAndCopy()
    {
        Open(); var key = Field<TextBox>("key");
        // The key stays masked until the toggle is clicked.
        Assert.IsTrue(key.UseSystemPasswordChar);
        Ui.Click(m, "Göster / Gizle");
        Assert.IsFalse(key.UseSystemPasswordChar);
        Ui.Click(m, "Kopyala");
        Assert.AreEqual(Key, Clipboard.GetText());
    }

    [Test] public void Tray_OpensStartsAndExits_ClosingOnlyHides()
    {
        // Closing only hides the form; it stays undisposed so the tray can reopen it.
        Open().Close();
        Assert.IsFalse(m.Visible); Assert.IsFalse(m.IsDisposed);
        Menu("Ayarları aç");
        Assert.IsTrue(m.Visible);
        Menu("Başlat");
        // Start from the tray runs a service that answers with Key.
        Ui.Pump(() => Answers());
        Menu("Çıkış");
        // Exit, unlike Close, disposes the form.
        Ui.Pump(() => m.IsDisposed);
        // Windows ending the session closes it.
        var ending = new FormClosingEventArgs(CloseReason.WindowsShutDown, false);
        // OnFormClosing is called directly with a shutdown reason. It must not cancel, and it
        // hides the tray icon.
        Ui.Call(Open(), "OnFormClosing", ending);
        Assert.IsFalse(ending.Cancel); Assert.IsFalse(Field<NotifyIcon>("tray").Visible);
    }

    [Test] public void Hotkey_OpensTheWindowAndTaskbarCreatedRestoresTheTray()
    {
        Open(interactive: true).Hide(); var tray = Field<NotifyIcon>("tray"); tray.Visible = false;
        // taskbarCreated holds the message id read from the manager. Receiving it shows the tray
        // icon again without showing the window.
        Ui.Call(m, "WndProc", Message.Create(m.Handle, (int)Field<uint>("taskbarCreated"), IntPtr.Zero, IntPtr.Zero));
        Assert.IsTrue(tray.Visible); Assert.IsFalse(m.Visible);
        // 0x312 is WM_HOTKEY; with identifier 201 it brings the hidden window up.
        Ui.Call(m, "WndProc", Message.Create(m.Handle, 0x312, (IntPtr)201, IntPtr.Zero));
        Assert.IsTrue(m.Visible);
    }

    [Test] public void TrayStart_HidesTheWindowAndStartsTheService()
    {
        // A startup manager starts hidden and runs the service.
        Open(startup: true);
        Ui.Pump(() => !m.Visible && Answers());
    }

    [Test] public void Status_PollsWhetherTheServiceRuns()
    {
        // Setup stopped every service, so once the timer polls, the status reports the service as
        // stopped.
        Open(); Ui.Get<System.Windows.Forms.Timer>(m, "timer").Start();
        Ui.Pump(() => Field<Label>("status").Text == "Servis durdu · error.log dosyasını kontrol edin.");
    }

    [Test] public void SelfTest_WritesThePairingQr()
    {
        // --self-test writes pairing-test.png from fixed sample settings. The decoded JSON must
        // match exactly, key order included.
        int code; string output = Run("ObleRex.exe", "--self-test", out code);
        Assert.AreEqual(0, code, output);
        using (var image = new Bitmap(InFolder("pairing-test.png")))
            Assert.AreEqual("{\"app\":\"solsanix.print.v1\",\"host\":\"192.168.1.25\",\"port\":8088,\"printer\":\"EPSON L3250 Series\",\"key\":\"TEST-ONLY-12345678901234567890\",\"mode\":\"A4\",\"pair\":true}", Decode(image));
    }

    /// <summary>
    /// Each switch renders a window off screen to a PNG. The file is deleted first so a stale image
    /// cannot pass.
    /// </summary>
    [TestCase("--render-test", "manager-preview.png", 580, 760)]
    [TestCase("--designer-render-test", "designer-preview.png", 1160, 740)]
    public void RenderTests_DrawTheWindowsOffScreen(string option, string file, int width, int height)
    {
        File.Delete(InFolder(file));
        int code; string output = Run("ObleRex.exe", option, out code);
        Assert.AreEqual(0, code, output);
        // The window's size, its frame included.
        using (var image = new Bitmap(InFolder(file))) { Assert.GreaterOrEqual(image.Width, width); Assert.GreaterOrEqual(image.Height, height); }
    }

    [Test] public void DesignerSelfTest_DragVisibilityAndFreeText()
    {
        File.Delete(InFolder("designer-self-test.txt"));
        // The designer self-test reports through a text file, which must start with the success
        // sentence.
        int code; string output = Run("ObleRex.exe", "--designer-self-test", out code);
        Assert.AreEqual(0, code, output);
        StringAssert.StartsWith("Drag, optional VAT, manual text controls OK.", File.ReadAllText(InFolder("designer-self-test.txt")));
    }
}

/*
 * A tray-resident Windows Forms manager edits a JSON config kept beside the executable. It starts
 * and stops a separate print-service process from the same folder and talks to that service over
 * HTTP on localhost. Settings flow from the form controls through Values() into a ManagerConfig.
 * The Kaydet button stops the running service, writes that config to config.json and starts the
 * service again. The QR, printer-info and test-label paths read the saved file rather than the
 * form. In Main, a session-wide mutex keeps one instance, and a named auto-reset event lets a
 * second launch ask the running copy to show its window, which a 500 ms timer polls together with
 * the service status.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using QRCoder;

class Manager : Form
{
    [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr h, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr h, int id);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern uint RegisterWindowMessage(string name);
    /// <summary>
    /// Identifies the hotkey both in RegisterHotKey and when WndProc matches WParam, so the two
    /// uses must stay equal.
    /// </summary>
    const int HotkeyId = 201;
    /// <summary>
    /// The Local\ prefix scopes the event to the current session, and Main's second-instance path
    /// opens it by this same name.
    /// </summary>
    const string ShowEvent = @"Local\SolsaNixPrintShow";
    /// <summary>
    /// Created only for an interactive manager, so it stays null in the render test and every use
    /// checks for null first.
    /// </summary>
    EventWaitHandle showRequest;
    /// <summary>
    /// Config, logs, icon, setup script and both executables are all resolved against this
    /// directory, not the working directory.
    /// </summary>
    static string Folder = AppDomain.CurrentDomain.BaseDirectory;
    static JavaScriptSerializer Json = new JavaScriptSerializer();
    bool hotkeys;
    /// <summary>
    /// Stays zero until registered, and WndProc only compares against it when nonzero.
    /// </summary>
    uint taskbarCreated;
    /// <summary>
    /// Throttles the status poll. MinValue makes the first timer tick poll at once, and moving it
    /// forward keeps a message on screen until then.
    /// </summary>
    DateTime nextStatus = DateTime.MinValue;
    ManagerConfig config;
    TextBox host, key;
    NumericUpDown port;
    ComboBox printer, mode;
    CheckBox automatic;
    Label status;
    NotifyIcon tray;
    /// <summary>
    /// Set only by the Çıkış menu item after Stop has succeeded, which lets FormClosing really
    /// close instead of hiding.
    /// </summary>
    bool exiting;
    System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        if (hotkeys)
        {
            // Explorer broadcasts this message when the taskbar is recreated, and WndProc uses it
            // to restore the tray icon.
            taskbarCreated = RegisterWindowMessage("TaskbarCreated");
            // Modifiers 0x4003 are Ctrl+Alt with no-repeat, and 0x45 is the E key. If another
            // program already owns the combination, the failure is shown in status, where the next
            // service check waits 5 seconds so that it can be read, and the window stays reachable
            // through the tray.
            if (!RegisterHotKey(Handle, HotkeyId, 0x4003, 0x45)) { status.Text = "Ctrl + Alt + E kullanılıyor. Masaüstü kısayoluyla açabilirsiniz."; nextStatus = DateTime.UtcNow.AddSeconds(5); }
        }
    }
    protected override void OnHandleDestroyed(EventArgs e)
    {
        // The hotkey is unregistered before the base call, while Handle still refers to the window
        // it was registered on.
        if (hotkeys) UnregisterHotKey(Handle, HotkeyId); base.OnHandleDestroyed(e);
    }
    protected override void WndProc(ref Message m)
    {
        // 0x312 is WM_HOTKEY, whose WParam carries the id passed to RegisterHotKey.
        if (m.Msg == 0x312 && m.WParam.ToInt32() == HotkeyId) OpenWindow();
        // Turning Visible off and on again re-adds the icon to a freshly created taskbar.
        if (taskbarCreated != 0 && m.Msg == taskbarCreated && tray != null) { tray.Visible = false; tray.Visible = true; }
        base.WndProc(ref m);
    }
    /// <summary>
    /// Brings the window back whether it was hidden to the tray or minimized.
    /// </summary>
    void OpenWindow()
    {
        Show(); WindowState = FormWindowState.Normal; BringToFront(); Activate(); if (tray != null) tray.Visible = true;
    }
    /// <summary>
    /// Rebuilds the list and keeps the given name if it is still installed, otherwise falls back to
    /// the first printer or to none. Example: if "X" is requested but missing and two printers
    /// exist, index 0 is chosen and status warns; an empty name gives no warning.
    /// </summary>
    void LoadPrinters(string selected)
    {
        printer.Items.Clear();
        foreach (string name in PrinterSettings.InstalledPrinters) printer.Items.Add(name);
        var index = printer.Items.IndexOf(selected);
        printer.SelectedIndex = index >= 0 ? index : printer.Items.Count > 0 ? 0 : -1;
        if (index < 0 && !string.IsNullOrEmpty(selected)) status.Text = "Önceki yazıcı yüklü değil; yüklü bir yazıcı seçip Kaydet'e basın.";
    }
    /// <summary>
    /// startup is true for a --tray launch; interactive false skips the hotkey and the show event,
    /// as in the render test.
    /// </summary>
    public Manager(bool startup, bool interactive = true)
    {
        hotkeys = interactive;
        if (interactive)
            showRequest = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEvent);
        Icon = new Icon(Path.Combine(Folder, "SolsaNix.ico"));
        Text = "SOLSANIX · Etiket Yazdırma"; Width = 580; Height = 760; MinimumSize = new Size(520, 600);
        StartPosition = FormStartPosition.CenterScreen; Font = new Font("Segoe UI", 10);
        BackColor = Color.FromArgb(241, 245, 249);
        // With no config file, a new config gets a random key in Guid "N" form, 32 hex characters,
        // which passes the 16-character check in Values.
        config = File.Exists(ConfigFile) ? Json.Deserialize<ManagerConfig>(File.ReadAllText(ConfigFile)) : new ManagerConfig { ApiKey = Guid.NewGuid().ToString("N") };
        // GuessHost may return an empty string, which leaves the field empty, and Values then
        // rejects it until the user fills it in.
        if (string.IsNullOrWhiteSpace(config.Host)) config.Host = GuessHost();
        var p = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22), ColumnCount = 1, AutoScroll = true };
        Controls.Add(p);
        p.Controls.Add(new Label { Text = "SOLSANIX YAZDIRMA SERVİSİ", AutoSize = true, Font = new Font("Segoe UI", 15, FontStyle.Bold), ForeColor = Color.FromArgb(16, 36, 58) });
        status = new Label { Text = "Kontrol ediliyor…", AutoSize = true, Margin = new Padding(0, 12, 0, 12) }; p.Controls.Add(status);
        host = Input(p, "Yazıcı bilgisayarı IP / adı", config.Host);
        p.Controls.Add(new Label { Text = "Servis portu", AutoSize = true });
        port = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = config.Port, Width = 170 }; p.Controls.Add(port);
        p.Controls.Add(new Label { Text = "Windows yazıcı adı", AutoSize = true });
        printer = new ComboBox { Width = 460, DropDownStyle = ComboBoxStyle.DropDownList };
        LoadPrinters(config.Printer);
        p.Controls.Add(printer);
        // The current printer.Text is passed so the selection survives a refresh when that printer
        // is still installed.
        ButtonOn(p, "Yazıcıları yenile", (s, e) => LoadPrinters(printer.Text));
        p.Controls.Add(new Label { Text = "Baskı türü", AutoSize = true });
        mode = new ComboBox { Width = 460, DropDownStyle = ComboBoxStyle.DropDownList };
        mode.Items.AddRange(new object[] { "A4", "Etiket (Zebra)" });
        // Any saved Mode other than "LABEL" shows as A4.
        mode.SelectedIndex = config.Mode == "LABEL" ? 1 : 0;
        p.Controls.Add(mode);
        key = Input(p, "API anahtarı", config.ApiKey); key.UseSystemPasswordChar = true;
        var row = new FlowLayoutPanel { AutoSize = true }; p.Controls.Add(row);
        ButtonOn(row, "Göster / Gizle", (s, e) => key.UseSystemPasswordChar = !key.UseSystemPasswordChar);
        ButtonOn(row, "Kopyala", (s, e) => Clipboard.SetText(key.Text));
        automatic = new CheckBox { Text = "Windows oturum açılışında otomatik çalıştır", AutoSize = true, Checked = AutoStart, Margin = new Padding(0, 14, 0, 8) };
        p.Controls.Add(automatic);
        var actions = new FlowLayoutPanel { AutoSize = true, Width = 470 }; p.Controls.Add(actions);
        ButtonOn(actions, "Kaydet", async (s, e) =>
        {
            try
            {
                // Values runs first, so invalid input throws before the running service is
                // touched. If Stop then throws on timeout, the file is left unchanged.
                var newConfig = Values();
                await Stop();
                // The file is written, then the autostart entry, then Start runs; if any step
                // throws, the later ones are skipped and the service stays stopped.
                config = newConfig; File.WriteAllText(ConfigFile, Json.Serialize(config)); SetAuto(automatic.Checked); Start();
                status.Text = "Kaydedildi. Port değiştiyse Ağ iznini kur düğmesini kullanın.";
            }
            catch (Exception ex) { Error(ex); }
        });
        ButtonOn(actions, "Başlat", (s, e) => { try { Start(); } catch (Exception ex) { Error(ex); } });
        ButtonOn(actions, "Durdur", async (s, e) =>
        {
            try { await Stop(); status.Text = "Servis durduruldu."; }
            catch (Exception ex) { Error(ex); }
        });
        // The QR is built from the form values, but ShowQr refuses them unless they equal the
        // saved file.
        ButtonOn(actions, "QR kodu göster", (s, e) => { try { ShowQr(Values()); } catch (Exception ex) { Error(ex); } });
        ButtonOn(actions, "Bağlantıyı test et", async (s, e) =>
        {
            try
            {
                var values = Values();
                // The values are read on the UI thread, and the request with its 5 second timeout
                // runs on a pool thread so the window stays responsive.
                status.Text = await Task.Run(() => Health(values));
            }
            catch (Exception ex) { Error(ex); }
        });
        ButtonOn(actions, "Ağ iznini kur", (s, e) =>
        {
            // The script runs elevated through the "runas" verb, which needs UseShellExecute, and
            // it receives the current user's SID on the command line. If the elevation prompt is
            // declined, Process.Start throws and Error shows the message.
            try { Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -File \"" + Path.Combine(Folder, "Kurulum.ps1") + "\" -UserSid " + WindowsIdentity.GetCurrent().User.Value) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden }); }
            catch (Exception ex) { Error(ex); }
        });
        ButtonOn(actions, "Etiket tasarımı", (s, e) =>
        {
            // The designer receives TestLabel and PrinterInfo as callbacks, and both read the
            // saved config file, not the form.
            try { using (var designer = new LabelDesigner(TestLabel, PrinterInfo)) designer.ShowDialog(this); }
            catch (Exception ex) { Error(ex); }
        });
        ButtonOn(actions, "Günlükler", (s, e) => Process.Start("explorer.exe", Folder));
        p.Controls.Add(new Label { Text = "Ctrl + Alt + E: yönetim penceresini aç.\nQR kod API anahtarını içerir; yalnız yetkili cihazlara okutun.\nAğınız Özel olmalı; Epson için A4, Zebra için Etiket seçin.", AutoSize = true, Margin = new Padding(0, 10, 0, 0) });

        // The icon is visible from the start, so a --tray launch that hides the window still
        // leaves a way back in.
        tray = new NotifyIcon { Icon = Icon, Text = "SOLSANIX Etiket Servisi", Visible = true };
        tray.DoubleClick += (s, e) => OpenWindow();
        var menu = new ContextMenuStrip();
        menu.Items.Add("Ayarları aç", null, (s, e) => OpenWindow());
        menu.Items.Add("Başlat", null, (s, e) => { try { Start(); } catch (Exception ex) { Error(ex); } });
        menu.Items.Add("Çıkış", null, async (s, e) =>
        {
            try
            {
                // exiting is set only once Stop has succeeded; a timeout throws here, so the app
                // keeps running and shows the message.
                await Stop();
                exiting = true;
                Close();
            }
            catch (Exception ex) { Error(ex); }
        });
        tray.ContextMenuStrip = menu;
        // Closing the window by the user only hides it so the tray keeps running. Real teardown
        // happens after the Çıkış item has stopped the service and set exiting, or when Windows
        // ends the session, which also signals the service to stop without waiting for it.
        FormClosing += (s, e) => { if (!exiting && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } else { if (!exiting) _ = Stop(); tray.Visible = false; tray.Dispose(); timer.Stop(); if (showRequest != null) showRequest.Dispose(); } };
        // Every tick checks for a show request, and the service status is rechecked at most every
        // 5 seconds through nextStatus.
        timer.Interval = 500;
        timer.Tick += (s, e) =>
        {
            // WaitOne(0) does not block, and because the event is auto-reset, each Set opens the
            // window once.
            if (showRequest != null && showRequest.WaitOne(0)) OpenWindow();
            if (DateTime.UtcNow < nextStatus) return;
            nextStatus = DateTime.UtcNow.AddSeconds(5);
            // Service() hands back a Process the caller must dispose, hence the using.
            using (var running = Service()) status.Text = running != null ? "Servis çalışıyor · port " + config.Port : "Servis durdu · error.log dosyasını kontrol edin.";
        };
        timer.Start();
        // Shown fires after the first display. A startup launch hides right away, so a start
        // failure is also sent as a tray balloon.
        Shown += (s, e) => { if (startup) { Hide(); try { Start(); } catch (Exception ex) { status.Text = ex.Message; tray.ShowBalloonTip(5000, "SOLSANIX", ex.Message, ToolTipIcon.Warning); } } };
    }
    TextBox Input(Control p, string label, string value)
    { p.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(0, 8, 0, 3) }); var t = new TextBox { Text = value, Width = 460 }; p.Controls.Add(t); return t; }
    void ButtonOn(Control c, string text, EventHandler action)
    { var b = new Button { Text = text, AutoSize = true, Height = 35, Margin = new Padding(0, 5, 8, 5) }; b.Click += action; c.Controls.Add(b); }
    ManagerConfig Values()
    {
        if (key.Text.Length < 16 || string.IsNullOrWhiteSpace(printer.Text) || string.IsNullOrWhiteSpace(host.Text) || host.Text.IndexOfAny(new[] { '/', ':', '?', '#', ' ' }) >= 0) throw new Exception("IP/ad, yazıcı ve en az 16 karakter API anahtarı gerekli.");
        // The NumericUpDown limits keep the cast port within 1 to 65535.
        return new ManagerConfig { Port = (int)port.Value, Host = host.Text.Trim(), Printer = printer.Text.Trim(), ApiKey = key.Text.Trim(), Mode = mode.SelectedIndex == 1 ? "LABEL" : "A4" };
    }
    void Start()
    {
        // Returns without starting a second copy when a matching service process is already
        // running.
        using (var p = Service()) if (p != null) { status.Text = "Servis zaten çalışıyor."; return; }
        // Form values are written only when no config file exists yet, so an existing file is
        // never overwritten with unsaved edits here.
        if (!File.Exists(ConfigFile)) File.WriteAllText(ConfigFile, Json.Serialize(Values()));
        // Output redirection requires UseShellExecute false, and CreateNoWindow keeps a console
        // from appearing.
        var process = Process.Start(new ProcessStartInfo(ServiceExe) {
            WorkingDirectory = Folder, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true });
        // These handlers run on pool threads; a null Data marks the end of the stream, so it is
        // skipped.
        process.OutputDataReceived += (s, e) => { if (e.Data != null) File.AppendAllText(Path.Combine(Folder, "service.log"), e.Data + Environment.NewLine); };
        process.ErrorDataReceived += (s, e) => { if (e.Data != null) File.AppendAllText(Path.Combine(Folder, "error.log"), e.Data + Environment.NewLine); };
        // The asynchronous reads start only after both handlers are attached, so no line is
        // missed.
        process.BeginOutputReadLine(); process.BeginErrorReadLine();
        status.Text = "Servis başlatıldı.";
    }
    async Task Stop()
    {
        // Returns at once when no matching service process is found.
        var p = Service(); if (p == null) return;
        using (p)
        {
            // OpenExisting throws when no event of that name exists, and the exception reaches the
            // caller.
            using (var signal = EventWaitHandle.OpenExisting(ControlSignal.Name)) signal.Set();
            // Waits up to 15 seconds off the UI thread; on timeout the process is left running
            // rather than killed.
            bool stopped = await Task.Run(() => p.WaitForExit(15000));
            if (!stopped) throw new Exception("Baskı işlemi devam ediyor olabilir. Biraz bekleyip tekrar deneyin; zorla kapatılmadı.");
        }
    }
    static string ConfigFile { get { return Path.Combine(Folder, "config.json"); } }
    static string ServiceExe { get { return Path.Combine(Folder, "SolsaNixPrintService.exe"); } }
    static string ManagerExe { get { return Path.Combine(Folder, "ObleRex.exe"); } }
    /// <summary>
    /// Only checks that the Run value exists, not what path it holds.
    /// </summary>
    static bool AutoStart { get { using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) return k != null && k.GetValue("ObleRex") != null; } }
    /// <summary>
    /// The value is the quoted manager path plus --tray, so a logon launch starts hidden.
    /// DeleteValue with false does not throw when the value is absent.
    /// </summary>
    static void SetAuto(bool enabled) { using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) { if (enabled) k.SetValue("ObleRex", '"' + ManagerExe + "\" --tray"); else k.DeleteValue("ObleRex", false); } }
    static Process Service()
    {
        // Same-named processes are matched on their full executable path, so a service binary from
        // another folder is ignored.
        var all = Process.GetProcessesByName("SolsaNixPrintService");
        for (var i = 0; i < all.Length; i++)
        {
            var p = all[i];
            try
            {
                // MainModule can throw, for example when access is denied or the process has
                // exited, and such entries are skipped. The first match is returned after
                // disposing the remaining candidates.
                if (string.Equals(p.MainModule.FileName, ServiceExe, StringComparison.OrdinalIgnoreCase)) { foreach (var rest in all.Skip(i + 1)) rest.Dispose(); return p; }
            }
            catch
            {
            }
            // Every non-matching or unreadable process is disposed before moving on.
            p.Dispose();
        }
        return null;
    }
    static string GuessHost()
    {
        // Picks the first non-loopback IPv4 address of this machine, or an empty string when there
        // is none.
        return Dns.GetHostAddresses(Dns.GetHostName()).Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)).Select(a => a.ToString()).FirstOrDefault() ?? "";
    }
    /// <summary>
    /// The QR payload carries the host, port, printer, mode and the API key itself.
    /// </summary>
    static string Pairing(ManagerConfig c) { return Json.Serialize(new { app = "solsanix.print.v1", host = c.Host, port = c.Port, printer = c.Printer, key = c.ApiKey, mode = c.Mode, pair = true }); }
    string Health(ManagerConfig c)
    {
        var r = (HttpWebRequest)WebRequest.Create("http://localhost:" + c.Port + "/health");
        r.Headers["Authorization"] = "Bearer " + c.ApiKey; r.Timeout = 5000;
        // health is checked on localhost with the given port and key, regardless of the host
        // field, because the service runs on this machine.
        using (var response = r.GetResponse()) using (var reader = new StreamReader(response.GetResponseStream())) { var d = Json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(reader.ReadToEnd()); return d.ContainsKey("message") ? Convert.ToString(d["message"]) : "Servis yanıtı alındı."; }
    }
    void ShowQr(ManagerConfig c)
    {
        // The form values and the saved file are compared as serialized JSON, so the QR never
        // advertises settings the service is not using.
        if (!File.Exists(ConfigFile) || Json.Serialize(c) != Json.Serialize(Json.Deserialize<ManagerConfig>(File.ReadAllText(ConfigFile)))) throw new Exception("QR koddan önce ayarları Kaydet düğmesiyle kaydedin.");
        string payload = Pairing(c);
        using (var generator = new QRCodeGenerator())
        using (var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M))
        using (var qr = new QRCode(data))
        {
            var image = qr.GetGraphic(6);
            var f = new Form { Text = "Terminale QR ile tanıt", ClientSize = new Size(460, 510), StartPosition = FormStartPosition.CenterParent };
            f.Controls.Add(new PictureBox { Image = image, Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom });
            f.Controls.Add(new Label { Text = "Android → Etiket yazdırma ayarları → QR / Kod ile ayarları al\nBu QR kodu yalnız yetkili cihazlara okutun.", Dock = DockStyle.Bottom, Height = 50, TextAlign = ContentAlignment.MiddleCenter });
            // The bitmap is disposed when the dialog closes, and the using disposes the form
            // itself.
            f.FormClosed += (s, e) => image.Dispose();
            using (f) f.ShowDialog(this);
        }
    }
    string PrinterInfo()
    {
        // Reads the saved printer and mode, not the form's current selection.
        if (!File.Exists(ConfigFile)) throw new Exception("Önce servis ayarlarını kaydedin."); var c = Json.Deserialize<ManagerConfig>(File.ReadAllText(ConfigFile));
        using (var d = new PrintDocument())
        {
            // IsValid is false when no installed printer has that name.
            d.PrinterSettings.PrinterName = c.Printer; if (!d.PrinterSettings.IsValid) throw new Exception("Windows yazıcı bulunamadı.");
            // PageSettings sizes are in hundredths of an inch, and each value goes through
            // PrintLayout.Mm before being shown.
            var pageSettings = d.DefaultPageSettings; var area = pageSettings.PrintableArea;
            using (var graphics = d.PrinterSettings.CreateMeasurementGraphics(pageSettings))
                return "Yazıcı: " + c.Printer + "\nBaskı türü: " + c.Mode + "\nKağıt: " + pageSettings.PaperSize.PaperName + "\nSürücü ölçüsü: " + PrintLayout.Mm(pageSettings.PaperSize.Width).ToString("0.00") + " × " + PrintLayout.Mm(pageSettings.PaperSize.Height).ToString("0.00") + " mm\nBasılabilir alan: " + PrintLayout.Mm(area.Width).ToString("0.00") + " × " + PrintLayout.Mm(area.Height).ToString("0.00") + " mm\nBasılabilir başlangıç: " + PrintLayout.Mm(area.X).ToString("0.00") + " / " + PrintLayout.Mm(area.Y).ToString("0.00") + " mm\nFiziksel kenar payı: " + PrintLayout.Mm(pageSettings.HardMarginX).ToString("0.00") + " / " + PrintLayout.Mm(pageSettings.HardMarginY).ToString("0.00") + " mm\nYön: " + (pageSettings.Landscape ? "Yatay" : "Dikey") + "\nGraphics DPI: " + graphics.DpiX + " × " + graphics.DpiY + "\n\nEtiket ölçüsü fiziksel etiketle aynı olmalı. Sürücüdeki üst kaydırma ve medya kalibrasyonu bu listeden tespit edilemeyebilir.";
        }
    }
    string TestLabel(DesktopTemplate template, LabelProduct product)
    {
        if (!File.Exists(ConfigFile)) throw new Exception("Önce servis ayarlarını kaydedin ve servisi başlatın.");
        var c = Json.Deserialize<ManagerConfig>(File.ReadAllText(ConfigFile));
        // The template is rendered to a PNG in memory and sent base64-encoded in the JSON body.
        string encoded; using (var image = DesktopRenderer.Render(template, product)) using (var ms = new MemoryStream()) { image.Save(ms, System.Drawing.Imaging.ImageFormat.Png); encoded = Convert.ToBase64String(ms.ToArray()); }
        var request = (HttpWebRequest)WebRequest.Create("http://localhost:" + c.Port + "/print");
        request.Method = "POST"; request.ContentType = "application/json; charset=utf-8"; request.Headers["Authorization"] = "Bearer " + c.ApiKey; request.Timeout = 30000;
        // A fresh jobId is sent with each request, and copies is always 1 for a test label.
        var payload = Encoding.UTF8.GetBytes(Json.Serialize(new { jobId = Guid.NewGuid().ToString(), printer = c.Printer, mode = c.Mode, widthMm = template.width, heightMm = template.height, copies = 1, png = encoded }));
        request.ContentLength = payload.Length; using (var stream = request.GetRequestStream()) stream.Write(payload, 0, payload.Length);
        // A successful reply must contain a "message" field, whose value is returned to the
        // designer.
        try { using (var response = request.GetResponse()) using (var reader = new StreamReader(response.GetResponseStream())) { var d = Json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(reader.ReadToEnd()); return Convert.ToString(d["message"]); } }
        catch (WebException ex)
        {
            // The network can fail after the service already printed. Do not tell the user a button
            // press is safe to repeat in that ambiguous case.
            if (ex.Response == null) throw new Exception("Test baskısının gönderim sonucu kesinleşmedi. Tekrar basmadan Windows yazdırma kuyruğunu kontrol edin.", ex);
            // When the service answered with an error status, its JSON "error" field becomes the
            // exception message.
            using (var response = ex.Response) using (var reader = new StreamReader(response.GetResponseStream())) { var d = Json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(reader.ReadToEnd()); throw new Exception(Convert.ToString(d["error"])); }
        }
    }
    /// <summary>
    /// The message box is owned by this form, so it stays on top of the manager window.
    /// </summary>
    void Error(Exception e) { MessageBox.Show(this, e.Message, "SOLSANIX", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    [STAThread]
    static void Main(string[] args)
    {
        // The command-line switches are checked in this order, and the first one present wins.
        if (args.Contains("--designer-self-test"))
        {
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            LabelDesigner.SelfTest();
        }
        else if (args.Contains("--designer-render-test"))
        {
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            LabelDesigner.RenderTest();
        }
        else if (args.Contains("--render-test"))
        {
            // Off-screen UI smoke test that creates/disposes the exact WinForms tree without
            // starting the service, opening the modal, or printing.
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            // interactive false skips the hotkey and the show event, so this test does not disturb
            // a running manager.
            using (var m = new Manager(false, false))
            {
                // Show is needed for DrawToBitmap to render the controls, and zero opacity with no
                // taskbar entry keeps the window invisible meanwhile.
                m.tray.Visible = false; m.timer.Stop(); m.ShowInTaskbar = false; m.Opacity = 0; m.Show();
                Application.DoEvents(); m.PerformLayout();
                using (var bitmap = new Bitmap(m.Width, m.Height))
                { m.DrawToBitmap(bitmap, new Rectangle(0, 0, m.Width, m.Height)); bitmap.Save(Path.Combine(Folder, "manager-preview.png")); }
                m.tray.Dispose();
            }
        }
        else if (args.Contains("--self-test"))
        {
            // No network, printer, or window: draw the production pairing QR into the app folder.
            var c = new ManagerConfig { Host = "192.168.1.25", ApiKey = "TEST-ONLY-12345678901234567890", Printer = "EPSON L3250 Series" };
            using (var generator = new QRCodeGenerator())
            using (var data = generator.CreateQrCode(Pairing(c), QRCodeGenerator.ECCLevel.M))
            using (var qr = new QRCode(data))
            using (var bitmap = qr.GetGraphic(6))
                bitmap.Save(Path.Combine(Folder, "pairing-test.png"));
            Console.WriteLine("QR self-test OK (test key only).");
        }
        else
        {
            bool created;
            // The mutex is held for the whole Application.Run, so a later launch in the same
            // session sees created as false.
            using (new System.Threading.Mutex(true, "Local\\ObleRex", out created))
            {
                if (!created)
                {
                    // A second tray copy would fight for the same port/file/registry entry. Ask the
                    // existing single-instance manager to reveal the settings window instead.
                    try
                    {
                        // The running instance's timer picks this up within about 500 ms and opens
                        // its window.
                        using (var show = EventWaitHandle.OpenExisting(ShowEvent)) show.Set();
                    }
                    catch (WaitHandleCannotBeOpenedException) { MessageBox.Show("Yönetici başlatılıyor. Birkaç saniye sonra tekrar açın."); }
                    return;
                }
                Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
                // --tray makes startup true, which hides the window and starts the service once it
                // is shown.
                Application.Run(new Manager(args.Contains("--tray")));
            }
        }
    }
}

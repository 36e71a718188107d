/*
 * Test helpers shared by every fixture. Ui reaches into forms by reflection, clicks buttons found
 * by caption, and runs the message loop until a condition holds. It also answers modal dialogs
 * from a timer that fires inside their own loops. Programs prepares the program folder, starts and
 * stops the service exe, and talks to the service over HTTP, reading the job states it records in
 * jobs.json.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using NUnit.Framework;

[assembly: Apartment(ApartmentState.STA)]

/// <summary>Drives the programs' own forms: private members, buttons, the message loop and modal dialogs.</summary>
static class Ui
{
    /// <summary>
    /// Reaches private, public, instance and static members alike.
    /// </summary>
    const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    /// <summary>
    /// Throws if no field has that name, since GetField then returns null.
    /// </summary>
    public static T Get<T>(object o, string name) { return (T)o.GetType().GetField(name, All).GetValue(o); }
    public static object Call(object o, string name, params object[] args)
    {
        // Unwraps the reflection wrapper so callers see the method's own exception and message, as
        // Refused and Assert.Catch expect.
        try { return o.GetType().GetMethod(name, All).Invoke(o, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }
    public static Button Button(Control root, string text)
    {
        // Depth-first over nested containers: the first button with that exact caption wins, or
        // null if there is none.
        foreach (Control c in root.Controls) { if (c is Button && c.Text == text) return (Button)c; var b = Button(c, text); if (b != null) return b; }
        return null;
    }
    /// <summary>
    /// Throws NullReferenceException when no button has the caption.
    /// </summary>
    public static void Click(Control root, string text) { Button(root, text).PerformClick(); }
    public static void Pump(Func<bool> done, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        // Polls every 20 ms while processing window messages so forms keep working, and fails the
        // test after the timeout.
        while (!done()) { if (DateTime.UtcNow > end) Assert.Fail("Zaman aşımı"); Application.DoEvents(); Thread.Sleep(20); }
    }
    /// <summary>Runs open and answers the modal dialogs it shows with result (or act) until done, by default the first
    /// dialog; returns the first dialog's texts.</summary>
    public static string Answer(Action open, DialogResult result = DialogResult.OK, Action<Form> act = null, Func<bool> done = null)
    {
        string text = null;
        // A WinForms timer ticks on this thread even while open() is blocked inside a modal
        // dialog's own message loop; that is how the dialog gets answered.
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += delegate
        {
            // The last modal form that is open is taken as the newest dialog.
            var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal);
            if (dialog == null) return;
            // Only the first dialog's text is kept; every dialog seen gets result, or act when one
            // is given.
            text = text ?? Describe(dialog); if (act != null) act(dialog); else dialog.DialogResult = result;
        };
        timer.Start();
        // By default this stops once a dialog has been seen. The timer is disposed even when open
        // throws or Pump fails.
        try { open(); Pump(done ?? (() => text != null)); } finally { timer.Dispose(); }
        return text;
    }
    static string Describe(Control c)
    {
        // A form's own string fields are included, so text a dialog keeps outside its controls is
        // captured too. Child controls are walked recursively.
        var own = c is Form ? c.GetType().GetFields(All).Where(f => f.FieldType == typeof(string) && !f.IsStatic).Select(f => f.GetValue(c) as string) : new string[0];
        return string.Join("\n", new[] { c.Text }.Concat(own).Concat(c.Controls.Cast<Control>().Select(Describe)));
    }
}

/// <summary>The program folder the tests run in: both exes, their settings and a service on localhost.</summary>
static class Programs
{
    /// <summary>
    /// Both exes and their files are expected beside the test assembly.
    /// </summary>
    public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
    public const int Port = 18088;
    public const string Key = "test-key-0123456789abcdef", Printer = "EPSON_L3250";
    /// <summary>
    /// The raised limit lets base64 PNG bodies fit.
    /// </summary>
    public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 20000000 };
    public static string InFolder(string name) { return Path.Combine(Folder, name); }
    public static void Config(int port = Port, string printer = Printer, string mode = "A4")
    {
        // Key and host are the same every time; port, printer and mode vary per test.
        System.IO.File.WriteAllText(InFolder("config.json"), Json.Serialize(new ManagerConfig { Port = port, ApiKey = Key, Printer = printer, Host = "127.0.0.1", Mode = mode }));
    }
    /// <summary>
    /// File.Delete does nothing for a file that is already missing.
    /// </summary>
    public static void Clean() { foreach (var name in new[] { "config.json", "jobs.json", "label-templates.json", "label-templates.json.bak", "service.log", "error.log" }) System.IO.File.Delete(InFolder(name)); }
    public static string Run(string exe, string args, out int code)
    {
        // Standard output is read to the end before standard error.
        using (var p = Process.Start(new ProcessStartInfo(InFolder(exe), args) { WorkingDirectory = Folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
        { string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd(); p.WaitForExit(); code = p.ExitCode; return output; }
    }
    public static Process Service()
    {
        var p = Process.Start(new ProcessStartInfo(InFolder("SolsaNixPrintService.exe")) { WorkingDirectory = Folder, UseShellExecute = false, RedirectStandardOutput = true });
        // Blocks until the first output line, which must be the ready message, so callers continue
        // only after the service reports ready.
        StringAssert.StartsWith("SOLSANIX baskı servisi hazır", p.StandardOutput.ReadLine()); return p;
    }
    /// <summary>Ends the services that the manager started from this folder (Linux: by command line).</summary>
    public static void StopServices()
    {
        // Reads each process's command line under /proc and kills those running this folder's
        // service exe. Entries that vanish or are not process ids are skipped.
        foreach (var dir in Directory.GetDirectories("/proc"))
            try { if (System.IO.File.ReadAllText(dir + "/cmdline").Contains(InFolder("SolsaNixPrintService.exe"))) using (var p = Process.GetProcessById(int.Parse(Path.GetFileName(dir)))) { p.Kill(); p.WaitForExit(); } }
            catch (Exception e) when (e is IOException || e is FormatException || e is ArgumentException || e is UnauthorizedAccessException) { }
    }
    public static int Http(string method, string path, object job, out Dictionary<string, object> reply, string key = Key, int port = Port)
    {
        var r = (HttpWebRequest)WebRequest.Create("http://localhost:" + port + path); r.Method = method; r.Timeout = 30000;
        if (key != null) r.Headers["Authorization"] = "Bearer " + key;
        // A string job is sent as is; anything else is serialized to JSON first.
        if (job != null) { var b = Encoding.UTF8.GetBytes(job as string ?? Json.Serialize(job)); using (var s = r.GetRequestStream()) s.Write(b, 0, b.Length); }
        HttpWebResponse response;
        // Error statuses arrive as a WebException whose response is read like a success. Without a
        // response, as on a refused connection, the exception propagates.
        try { response = (HttpWebResponse)r.GetResponse(); } catch (WebException e) when (e.Response != null) { response = (HttpWebResponse)e.Response; }
        // The body must be JSON, otherwise Deserialize throws, which the Stop test treats as not
        // ready.
        using (response) using (var reader = new StreamReader(response.GetResponseStream())) { reply = Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd()); return (int)response.StatusCode; }
    }
    public static bool Answers(string key = Key)
    {
        // Connection failures count as not answering.
        try { Dictionary<string, object> reply; return Http("GET", "/health", null, out reply, key) == 200; } catch (WebException) { return false; }
    }
    /// <summary>Disposes a manager made in a test, with the tray icon, timer and show event that only its Çıkış would end.</summary>
    public static void Dispose(Manager manager)
    {
        Ui.Get<NotifyIcon>(manager, "tray").Dispose(); Ui.Get<System.Windows.Forms.Timer>(manager, "timer").Dispose();
        // The show event may be null, so it is disposed only when present.
        var show = Ui.Get<EventWaitHandle>(manager, "showRequest"); if (show != null) show.Dispose();
        manager.Dispose();
    }
    /// <summary>
    /// Maps each recorded jobId to its state string.
    /// </summary>
    public static Dictionary<string, string> Jobs() { return Json.Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(InFolder("jobs.json"))); }
}

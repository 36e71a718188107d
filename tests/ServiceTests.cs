/*
 * Exercises the print service over HTTP on localhost against one service process per fixture,
 * started once from the setup config. Its command-line switches run as child processes. Requests
 * go through Programs.Http with the Bearer key. Job builds a product job with a fresh jobId, and
 * Png renders the default template for jobs that carry their own image. One test instead runs the
 * service's Main on a thread of this process, on its own port, so it can stop the service through
 * the control signal.
 */
extern alias service;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NUnit.Framework;
using static Programs;

/// <summary>SolsaNixPrintService.exe as terminals and the manager use it: HTTP on localhost, and its switches.</summary>
[NonParallelizable]
public class ServiceTests
{
    Process running;
    /// <summary>
    /// The config is written before the service starts, so it serves Port with Key and Printer for
    /// every test here.
    /// </summary>
    [OneTimeSetUp] public void Start() { StopServices(); Clean(); Config(); running = Service(); }
    [OneTimeTearDown] public void End() { running.Kill(); running.WaitForExit(); running.Dispose(); }

    static object Job(string mode = "A4", object product = null, string revision = null)
    {
        // Each call gets a new jobId, because the service refuses a jobId it has already recorded.
        return new { jobId = Guid.NewGuid().ToString(), printer = Printer, mode, copies = 1, format = "product-v1", product = product ?? LabelProduct.Example(), templateRevision = revision };
    }
    static string Png()
    {
        // Encodes the rendered default label as base64 PNG.
        using (var b = DesktopRenderer.Render(DesktopTemplate.Default(), LabelProduct.Example())) using (var ms = new MemoryStream()) { b.Save(ms, System.Drawing.Imaging.ImageFormat.Png); return Convert.ToBase64String(ms.ToArray()); }
    }

    [Test] public void Health_NeedsTheKeyAndReportsThePrinter()
    {
        Dictionary<string, object> reply;
        Assert.AreEqual(200, Http("GET", "/health", null, out reply));
        Assert.AreEqual("Servis hazır · " + Printer, reply["message"]);
        // A missing or a wrong Bearer key both give 401.
        Assert.AreEqual(401, Http("GET", "/health", null, out reply, key: null));
        Assert.AreEqual(401, Http("GET", "/health", null, out reply, key: Key + "x"));
    }

    [Test] public void Templates_ListsEveryTemplateWithItsRevision()
    {
        // The catalog is saved while the service is already running, and the listing below shows
        // it.
        var catalog = new TemplateCatalog(); var second = DesktopTemplate.Default(); second.id = "second"; second.width = 90; catalog.templates.Add(second); catalog.defaultId = "second"; catalog.Save();
        Dictionary<string, object> reply;
        Assert.AreEqual(200, Http("GET", "/templates", null, out reply));
        Assert.AreEqual("second", reply["defaultId"]);
        var listed = (System.Collections.ArrayList)reply["templates"];
        Assert.AreEqual(2, listed.Count);
        var last = (Dictionary<string, object>)listed[1];
        // Each listed template carries the revision TemplateCatalog.Revision computes for it.
        Assert.AreEqual(TemplateCatalog.Revision(second), last["revision"]);
        // Removing the file restores the default catalog for later tests that rely on its
        // revision.
        File.Delete(InFolder("label-templates.json"));
    }

    [Test] public void Preview_ReturnsThePngOfBothJobKinds()
    {
        Dictionary<string, object> reply;
        // An image job: the width is echoed from widthMm.
        Assert.AreEqual(200, Http("POST", "/preview", new { jobId = Guid.NewGuid().ToString(), printer = Printer, mode = "LABEL", copies = 1, widthMm = 80, heightMm = 38, png = Png() }, out reply));
        Assert.AreEqual(80, Convert.ToInt32(reply["widthMm"]));
        // A product job whose revision matches the default template renders that template.
        Assert.AreEqual(200, Http("POST", "/preview", Job(revision: TemplateCatalog.Revision(DesktopTemplate.Default())), out reply));
        Assert.AreEqual("default-80x38", reply["templateId"]);
        using (var ms = new MemoryStream(Convert.FromBase64String((string)reply["png"]))) using (var image = new Bitmap(ms)) Assert.AreEqual(new Size(639, 303), image.Size);
    }

    [Test] public void Preview_RefusesAStaleTemplateRevision()
    {
        Dictionary<string, object> reply;
        // A revision that differs from the current template's is refused with 422.
        Assert.AreEqual(422, Http("POST", "/preview", Job(revision: "old-revision"), out reply));
        StringAssert.Contains("önizlemeden sonra değişti", (string)reply["error"]);
    }

    [Test] public void Print_RecordsTheJobAndRefusesItsRepeat()
    {
        // Past validation the job reaches the Windows printer driver (the host): queued there, uncertain here.
        foreach (var mode in new[] { "A4", "LABEL" })
        {
            // jobId is read back from the anonymous object by reflection.
            var job = Job(mode); string id = (string)job.GetType().GetProperty("jobId").GetValue(job);
            Dictionary<string, object> reply;
            int status = Http("POST", "/print", job, out reply);
            string state = Jobs()[id];
            // A queued job answers 200 and an uncertain one 422, with the state as the failure
            // message.
            Assert.AreEqual(state == "queued" ? 200 : 422, status, state);
            CollectionAssert.Contains(new[] { "queued", "uncertain" }, state);
            // The same jobId sent again is refused with 409, and the error names the recorded
            // state.
            Assert.AreEqual(409, Http("POST", "/print", job, out reply));
            StringAssert.Contains("(" + state + ")", (string)reply["error"]);
        }
    }

    [Test] public void Errors_WrongPathTooLargeAndBadJobs()
    {
        Dictionary<string, object> reply;
        // GET on /print is also 404, just like an unknown path.
        Assert.AreEqual(404, Http("GET", "/print", null, out reply));
        Assert.AreEqual(404, Http("POST", "/other", "{}", out reply));
        using (var client = new TcpClient("localhost", Port)) using (var stream = client.GetStream())
        {
            // A raw request declares 4000001 body bytes and sends none, so the 413 status line
            // must come from the headers alone.
            var head = Encoding.ASCII.GetBytes("POST /print HTTP/1.1\r\nHost: localhost\r\nAuthorization: Bearer " + Key + "\r\nContent-Length: 4000001\r\n\r\n");
            stream.Write(head, 0, head.Length);
            StringAssert.StartsWith("HTTP/1.1 413", new StreamReader(stream).ReadLine());
        }
        // Each body is keyed to the exact error text it must produce.
        var bad = new Dictionary<string, string>
        {
            { "{\"jobId\":\"1\",\"printer\":\"P\",\"mode\":\"A4\",\"copies\":1}", "Geçerli iş kimliği gerekli." },
            { "{\"jobId\":\"J\",\"printer\":\"P\",\"mode\":\"A4\",\"copies\":101}", "Adet 1–100 arasında olmalı." },
            { "{\"jobId\":\"J\",\"printer\":\"P\",\"mode\":\"ZPL\",\"copies\":1}", "Baskı türü geçersiz." },
            { "{\"jobId\":\"J\",\"printer\":\"P\",\"mode\":\"A4\",\"copies\":1,\"format\":\"product-v1\"}", "Ürün verileri eksik." },
            { "{\"jobId\":\"J\",\"printer\":\"P\",\"mode\":\"A4\",\"copies\":1,\"format\":\"product-v1\",\"product\":{\"price\":\"abc\"}}", "Geçerli satış fiyatı gerekli." },
            { "{\"jobId\":\"J\",\"printer\":\"P\",\"mode\":\"A4\",\"copies\":1,\"format\":\"zpl\"}", "Etiket veri formatı desteklenmiyor." },
            { "{\"jobId\":\"J\",\"printer\":\"P\",\"mode\":\"A4\",\"copies\":1,\"widthMm\":10,\"heightMm\":38,\"png\":\"x\"}", "Etiket ölçüsü geçersiz." },
            { "{\"jobId\":\"J\",\"printer\":\"P\",\"mode\":\"A4\",\"copies\":1,\"widthMm\":80,\"heightMm\":38}", "Etiket görseli eksik." },
            { "{\"jobId\":\"J\",\"printer\":\"Başka\",\"mode\":\"A4\",\"copies\":1,\"widthMm\":80,\"heightMm\":38,\"png\":\"eA==\"}", "Bu serviste izinli yazıcı: " + Printer },
            { "{\"jobId\":\"J\",\"printer\":\"P\",\"mode\":\"A4\",\"copies\":1,\"widthMm\":80,\"heightMm\":38,\"png\":\"R0lGODlhAQABAAAAACw=\"}", "PNG görseli gerekli." },
        };
        foreach (var item in bad)
        {
            // J and P become a fresh GUID and the configured printer, so each row fails only at
            // its intended check. The rows with jobId 1 and with another printer keep those
            // values.
            string body = item.Key.Replace("\"J\"", "\"" + Guid.NewGuid() + "\"").Replace("\"P\"", "\"" + Printer + "\"");
            Assert.AreEqual(422, Http("POST", "/print", body, out reply), item.Value);
            Assert.AreEqual(item.Value, reply["error"]);
        }
    }

    [Test] public void Stop_TheManagersSignalEndsTheService()
    {
        // In this process, since named events do not cross processes under Mono. A missing printer answers 422.
        // While Mono's listener starts, it can answer before the service's prefix is in place, with a body
        // that is not JSON; that counts as not ready yet.
        Config(Port + 1, "YOK");
        // Invokes the service's private static Main with no arguments, through the extern alias,
        // on its own thread.
        var thread = new Thread(() => typeof(service::Program).GetMethod("Main", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { new string[0] }));
        thread.Start();
        try
        {
            Dictionary<string, object> reply = null; int status = 0;
            // Retries until a JSON answer arrives; connection errors and non-JSON bodies count as
            // not ready.
            Ui.Pump(() => { try { status = Http("GET", "/health", null, out reply, port: Port + 1); return true; } catch (Exception e) when (e is System.Net.WebException || e is ArgumentException) { return false; } });
            // The 422 for a printer that is not installed shows the in-process service answered,
            // with its own config.
            Assert.AreEqual(422, status);
            Assert.IsTrue(reply.ContainsKey("error"));
            // Setting the control signal must end Main within 15 s.
            using (var signal = EventWaitHandle.OpenExisting(ControlSignal.Name)) signal.Set();
            Assert.IsTrue(thread.Join(15000), "Servis durmadı");
        }
        finally { Config(); }
    }

    [Test] public void RenderJob_WritesThePngAndItsRevision()
    {
        File.WriteAllText(InFolder("job.json"), Json.Serialize(Job()));
        // --render-job reads job.json, writes job.png and prints the template revision it used.
        int code; string output = Run("SolsaNixPrintService.exe", "--render-job job.json job.png", out code);
        Assert.AreEqual(0, code, output);
        StringAssert.Contains("\"templateRevision\":\"" + TemplateCatalog.Revision(DesktopTemplate.Default()) + "\"", output);
        // The same width as the preview test's rendering of the default template.
        using (var image = new Bitmap(InFolder("job.png"))) Assert.AreEqual(639, image.Width);
    }

    [Test] public void SelfTest_PassesItsChecks()
    {
        int code; string output = Run("SolsaNixPrintService.exe", "--self-test", out code);
        Assert.AreEqual(0, code, output);
        StringAssert.Contains("Self-test OK", output);
    }
}

/*
 * Drives a shown LabelDesigner through its buttons and private fields, and checks what each action
 * does to the template catalog in memory and on disk. Each test starts from a cleaned program
 * folder, so no config or saved catalog is present. Open gives the designer either no callbacks or
 * callbacks that route test printing and printer information through a Manager's private methods.
 * Dialogs that a click raises are answered with Ui.Answer. Teardown disposes the form and the
 * manager, then kills any service process started from the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using NUnit.Framework;
using static Programs;

/// <summary>The label designer's buttons and fields under Xvfb, with the manager's callbacks where it hands them on.</summary>
[NonParallelizable]
public class DesignerTests
{
    LabelDesigner d;
    Manager manager;
    [SetUp] public void Fresh() { Clean(); }
    /// <summary>
    /// The designer is disposed before the manager, and StopServices kills any service exe still
    /// running from the program folder.
    /// </summary>
    [TearDown] public void Close()
    {
        if (d != null && !d.IsDisposed) d.Dispose();
        if (manager != null) { Dispose(manager); manager = null; }
        StopServices();
    }
    LabelDesigner Open(bool managers = false)
    {
        if (managers) manager = new Manager(false, false);
        // With managers, both lambdas call the manager's private TestLabel and PrinterInfo by
        // reflection. Without them the designer gets null, which is why the printer information
        // button starts disabled.
        d = managers ? new LabelDesigner((t, p) => (string)Ui.Call(manager, "TestLabel", t, p), () => (string)Ui.Call(manager, "PrinterInfo")) : new LabelDesigner(null);
        // DoEvents lets the form finish showing before a test reads its fields.
        d.Show(); Application.DoEvents(); return d;
    }
    /// <summary>
    /// Read by reflection on each use, so these follow the designer's current objects after a click
    /// changes the selection.
    /// </summary>
    DesktopTemplate Template { get { return Ui.Get<DesktopTemplate>(d, "template"); } }
    TemplateCatalog Catalog { get { return Ui.Get<TemplateCatalog>(d, "catalog"); } }
    T Field<T>(string name) { return Ui.Get<T>(d, name); }

    [Test] public void PickDesign_LoadsItIntoTheForm()
    {
        // A two-template catalog is saved before the designer opens, so index 1 of the designs
        // list is this second template.
        var catalog = new TemplateCatalog(); var second = DesktopTemplate.Default(); second.id = "ikinci"; second.name = "İkinci"; second.width = 100; catalog.templates.Add(second); catalog.Save();
        Open(); Field<ComboBox>("designs").SelectedIndex = 1;
        // AreSame: selecting a design makes the catalog's own instance the edited template, not a
        // copy.
        Assert.AreSame(Catalog.templates[1], Template);
        Assert.AreEqual("İkinci", Field<TextBox>("name").Text);
        Assert.AreEqual(100, Field<NumericUpDown>("width").Value);
    }

    [Test] public void NewDesign_CopiesTheCurrentOneUpToThirty()
    {
        Open(); Ui.Click(d, "Yeni tasarım");
        Assert.AreEqual(2, Catalog.templates.Count);
        Assert.AreEqual("Yeni tasarım 2", Template.name);
        Assert.AreNotEqual(Catalog.templates[0].id, Template.id);
        // The copy's fields serialize exactly like the original's, while its id differs.
        Assert.AreEqual(TemplateCatalog.Json.Serialize(Catalog.templates[0].fields), TemplateCatalog.Json.Serialize(Template.fields));
        while (Catalog.templates.Count < 30) Ui.Click(d, "Yeni tasarım");
        // Starting from one template, clicks go on until 30 exist. The 31st click only shows the
        // limit message and adds nothing.
        StringAssert.Contains("En fazla 30 tasarım kaydedebilirsiniz.", Ui.Answer(() => Ui.Click(d, "Yeni tasarım")));
        Assert.AreEqual(30, Catalog.templates.Count);
    }

    [Test] public void MakeDefault_SetsTheCatalogsDefault()
    {
        Open(); Ui.Click(d, "Yeni tasarım"); Ui.Click(d, "Varsayılan yap");
        Assert.AreEqual(Template.id, Catalog.defaultId);
        StringAssert.Contains("Varsayılan · ", Field<Label>("note").Text);
    }

    [Test] public void DeleteDesign_NeverTheLastAndTheDefaultMoves()
    {
        Open();
        // With a single template, deleting is refused before any confirmation is asked.
        StringAssert.Contains("Son tasarım silinemez.", Ui.Answer(() => Ui.Click(d, "Tasarımı sil")));
        Ui.Click(d, "Yeni tasarım"); Ui.Click(d, "Varsayılan yap");
        // Answering No leaves both templates. Yes then removes the current one, which is also the
        // default.
        Ui.Answer(() => Ui.Click(d, "Tasarımı sil"), DialogResult.No);
        Assert.AreEqual(2, Catalog.templates.Count);
        Ui.Answer(() => Ui.Click(d, "Tasarımı sil"), DialogResult.Yes);
        Assert.AreEqual(1, Catalog.templates.Count);
        // The default falls back to the remaining template's id, and that template becomes the one
        // being edited.
        Assert.AreEqual("default-80x38", Catalog.defaultId);
        Assert.AreSame(Catalog.templates[0], Template);
    }

    [Test] public void PrinterInfo_NeedsTheSavedSettings()
    {
        // Past this the Windows printer driver (the host) reports the paper and margins.
        Assert.IsFalse(Ui.Button(Open(), "Yazıcı bilgileri").Enabled);
        // Reopened with a manager, the button is enabled. Because Clean deleted config.json, the
        // manager refuses until settings are saved.
        d.Dispose(); Open(true);
        StringAssert.Contains("Önce servis ayarlarını kaydedin.", Ui.Answer(() => Ui.Click(d, "Yazıcı bilgileri")));
    }

    [Test] public void ExampleProduct_ChangesThePreviewProduct()
    {
        Open();
        // The dialog's third text box gets a comma decimal. The price comes back with a dot, so
        // the input is normalized before it reaches the preview product.
        Ui.Answer(() => Ui.Click(d, "Örnek ürün"), act: form => { form.Controls[0].Controls.OfType<TextBox>().ElementAt(2).Text = "9,90"; Ui.Click(form, "Uygula"); });
        Assert.AreEqual("9.90", Field<LabelProduct>("example").price);
    }

    [Test] public void Save_WritesTheCatalogKeepsABackupAndNeverAnInvalidOne()
    {
        Open(); Field<TextBox>("name").Text = "Raf etiketi";
        Ui.Click(d, "Kaydet");
        // Loads the file afresh and reads the template Get(null) returns, so this checks the disk
        // rather than the form.
        Assert.AreEqual("Raf etiketi", TemplateCatalog.Load().Get(null).name);
        Assert.IsFalse(Field<bool>("dirty"));
        Field<NumericUpDown>("width").Value = 90;
        Ui.Click(d, "Kaydet");
        Assert.AreEqual(90, TemplateCatalog.Load().Get(null).width);
        // The second save kept the previous file as a backup. That backup still holds the width of
        // 80 from the first save, while the main file has 90.
        StringAssert.Contains("\"width\":80", File.ReadAllText(InFolder("label-templates.json.bak")));
        Field<NumericUpDown>("width").Value = 40;
        // Width 40 makes the template fail validation (the message names field bounds or point
        // size). Nothing is written, so the file still holds 90.
        StringAssert.Contains("alan sınırı veya punto geçersiz", Ui.Answer(() => Ui.Click(d, "Kaydet")));
        Assert.AreEqual(90, TemplateCatalog.Load().Get(null).width);
    }

    [Test] public void TestPrint_SendsOneCopyThatReachesThePrinter()
    {
        // The manager's TestLabel posts to the service through a relay on localhost that keeps the body.
        Config();
        // Config() comes first, so the service started here uses Port. The config is then
        // rewritten to Port + 2, so the manager opened afterwards sends to the relay instead.
        using (Service())
        using (var relay = new HttpListener())
        {
            relay.Prefixes.Add("http://localhost:" + (Port + 2) + "/"); relay.Start();
            Config(Port + 2); Open(true);
            string sent = null;
            var relayed = Task.Run(() =>
            {
                // The relay accepts one request and keeps its raw body. It forwards that body
                // unchanged to the real service with Http, then returns the service's status and
                // re-serialized JSON reply.
                var c = relay.GetContext(); sent = new StreamReader(c.Request.InputStream).ReadToEnd();
                Dictionary<string, object> reply; c.Response.StatusCode = Http("POST", c.Request.Url.AbsolutePath, sent, out reply);
                var b = Encoding.UTF8.GetBytes(Json.Serialize(reply)); c.Response.OutputStream.Write(b, 0, b.Length); c.Response.Close();
            });
            var button = Ui.Button(d, "Test baskısı");
            // Done waits until the relay has answered and the button is enabled again, so the
            // manager has shown its result. shown holds that first dialog's text and serves as the
            // failure message.
            string shown = Ui.Answer(() => button.PerformClick(), done: () => relayed.IsCompleted && button.Enabled);
            var job = Json.Deserialize<Dictionary<string, object>>(sent);
            Assert.AreEqual(1, job["copies"]);
            // jobs.json records the job's state under its id; which of the two it is depends on
            // the printer driver.
            CollectionAssert.Contains(new[] { "queued", "uncertain" }, Jobs()[(string)job["jobId"]], shown);
        }
    }

    [Test] public void Properties_NameSizeAndTimeChangeTheTemplate()
    {
        Open();
        // Each control writes straight into the template: name, width and height as floats, and
        // the time check box to showTime.
        Field<TextBox>("name").Text = "Küçük raf"; Field<NumericUpDown>("width").Value = 90; Field<NumericUpDown>("height").Value = 40; Field<CheckBox>("time").Checked = true;
        Assert.AreEqual(new object[] { "Küçük raf", 90f, 40f, true }, new object[] { Template.name, Template.width, Template.height, Template.showTime });
        Assert.IsTrue(Field<bool>("dirty"));
        // The note is rebuilt from the new size, and the dirty flag marks unsaved edits.
        StringAssert.StartsWith("90 × 40 mm", Field<Label>("note").Text);
    }

    [Test] public void Fields_PositionStyleVisibilityAndFreeText()
    {
        // f keeps the field instance, so the edits below are checked on the object itself.
        Open(); Field<ListBox>("fields").SelectedIndex = 3; var f = Template.fields[3];
        Field<NumericUpDown>("x").Value = 5; Field<NumericUpDown>("y").Value = 30; Field<NumericUpDown>("fw").Value = 30; Field<NumericUpDown>("fh").Value = 6; Field<NumericUpDown>("point").Value = 8;
        // Align index 2 is stored as the string "right".
        Field<CheckBox>("bold").Checked = true; Field<ComboBox>("align").SelectedIndex = 2; Field<CheckBox>("visible").Checked = false;
        // Selects the last font in the list.
        var font = Field<ComboBox>("font"); font.SelectedIndex = font.Items.Count - 1;
        Assert.AreEqual(new object[] { 5f, 30f, 30f, 6f, 8f, true, "right", false, font.Items[font.Items.Count - 1] }, new object[] { f.x, f.y, f.width, f.height, f.point, f.bold, f.align, f.visible, f.font });
        // A field whose font is not installed keeps it.
        Template.fields[4].font = "Yüklü olmayan font"; Field<ListBox>("fields").SelectedIndex = 4; Field<NumericUpDown>("x").Value = 6;
        // Editing x rewrote the field, yet the unknown font survives instead of being replaced by
        // a list entry.
        Assert.AreEqual("Yüklü olmayan font", Template.fields[4].font);
        // The manual text box is enabled only for free-text fields, so this field is not one.
        Assert.IsFalse(Field<TextBox>("manual").Enabled);
        int count = Template.fields.Count;
        // With a non-free-text field selected, deleting text removes nothing.
        Ui.Click(d, "Metni sil");
        Assert.AreEqual(count, Template.fields.Count);
        // Adding text appends a free-text field and selects it, so the manual box now writes into
        // the last field.
        Ui.Click(d, "Metin ekle");
        Field<TextBox>("manual").Text = "RAF 3";
        Assert.AreEqual("RAF 3", Template.fields.Last().text);
        Assert.AreEqual(count + 1, Template.fields.Count);
        // Deleting with that field selected removes it and restores the original count.
        Ui.Click(d, "Metni sil");
        Assert.AreEqual(count, Template.fields.Count);
    }

    [Test] public void Closing_AsksToSaveChanges()
    {
        Open(); Field<TextBox>("name").Text = "Değişti";
        // Closing with unsaved changes asks first. Cancel keeps the form open; Yes saves and lets
        // it close.
        Ui.Answer(() => d.Close(), DialogResult.Cancel);
        Assert.IsFalse(d.IsDisposed);
        Ui.Answer(() => d.Close(), DialogResult.Yes);
        Assert.IsTrue(d.IsDisposed);
        Assert.AreEqual("Değişti", TemplateCatalog.Load().Get(null).name);
    }
}

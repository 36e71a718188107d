/*
 * Calls the shared catalog, renderer and print-layout code directly. The tests check that bad
 * input is refused with the expected message and that edge values pass through unchanged. Refused
 * asserts that the call throws and that the exception's message contains the given text.
 */
using System;
using System.Drawing;
using NUnit.Framework;

/// <summary>The shared label rules that the jobs rest on, where LabelTests (--self-test) leaves them unchecked.</summary>
public class RuleTests
{
    static void Refused(string message, TestDelegate call) { StringAssert.Contains(message, Assert.Catch(call).Message); }

    [Test] public void Catalog_RefusesDuplicateIdsAMissingDefaultAndBadCounts()
    {
        // A new catalog already holds one template, so adding the default gives two with the same
        // id, which is refused as an invalid list.
        var catalog = new TemplateCatalog(); catalog.templates.Add(DesktopTemplate.Default());
        Refused("Tasarım listesi geçersiz.", catalog.Validate);
        // The ids are now unique, but the default id matches none of them.
        catalog.templates[1].id = "ikinci"; catalog.defaultId = "yok";
        Refused("Varsayılan tasarım bulunamadı.", catalog.Validate);
        catalog.templates.Clear();
        Refused("Tasarım listesi geçersiz.", catalog.Validate);
        // 31 distinct templates exceed the 30 limit even with a valid default.
        for (int i = 0; i < 31; i++) { var t = DesktopTemplate.Default(); t.id = "t" + i; catalog.templates.Add(t); }
        catalog.defaultId = "t0";
        Refused("Tasarım listesi geçersiz.", catalog.Validate);
        Refused("Seçilen etiket tasarımı bulunamadı", () => catalog.Get("yok"));
    }

    [Test] public void Values_AnUnknownDateStaysAsReceivedAndNoVatIsBlank()
    {
        // An unparseable date appears verbatim after the field's label, and a whitespace VAT
        // leaves field 5 empty.
        var t = DesktopTemplate.Default(); var p = LabelProduct.Example(); p.date = "dün"; p.vat = " ";
        Assert.AreEqual("Fiyat: dün", DesktopRenderer.Value(t.fields[4], t, p));
        Assert.AreEqual("", DesktopRenderer.Value(t.fields[5], t, p));
        p.date = "09.10.2026";
        Assert.AreEqual("Fiyat: 09.10.2026", DesktopRenderer.Value(t.fields[4], t, p));
    }

    [Test] public void Barcode_RefusesNonAsciiAndTooSmallFields()
    {
        var t = DesktopTemplate.Default(); var p = LabelProduct.Example();
        p.barcode = "ÜRÜN-1";
        Refused("Code 128 barkod geçersiz.", () => DesktopRenderer.Render(t, p).Dispose());
        // A barcode field of height 3 is refused as too short. At height 8, a width of 10 is
        // refused as too narrow.
        p.barcode = "8690000000098"; t.fields[2].height = 3;
        Refused("Barkod alanı çok kısa.", () => DesktopRenderer.Render(t, p).Dispose());
        t.fields[2].height = 8; t.fields[2].width = 10;
        Refused("Barkod alanı çok dar.", () => DesktopRenderer.Render(t, p).Dispose());
    }

    [Test] public void PrintLayout_IgnoresABadClipAndRefusesNoAreaOrABlankLabel()
    {
        var page = new RectangleF(0, 0, 300, 150);
        // A clip with a NaN width is ignored, so the area is the whole page.
        Assert.AreEqual(page, PrintLayout.Area(page, page, new RectangleF(0, 0, float.NaN, 10), 5, 5));
        Refused("Yazıcı geçerli bir basılabilir alan bildirmedi.", () => PrintLayout.Area(page, RectangleF.Empty, null, 0, 0));
        // A fresh 20 × 10 bitmap is fully transparent, leaving nothing to print.
        using (var blank = new Bitmap(20, 10)) Refused("Etiket boş; yazdırılacak alan yok.", () => PrintLayout.Ink(blank, 20, 10));
    }
}

/*
 * Holds the product values and the millimetre-based label template model that the renderer
 * consumes, with checks that bound every value before rendering or storing. LabelProduct carries
 * raw strings. DesktopTemplate holds a label size and a list of DesktopField boxes, and each box's
 * key chooses which product value, or its own text, it shows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

public class LabelProduct
{
    public string name = "";
    public string barcode = "";
    public string code = "";
    public string price = "";
    public string date = "";
    public string vat = "";
    public string unit = "";

    public static LabelProduct Example()
    {
        return new LabelProduct
        {
            name = "ÖRNEK MARKET ÜRÜNÜ",
            barcode = "8690000000098",
            code = "ST-001",
            price = "125.50",
            date = "2026-10-09 19:10:27",
            vat = "10",
            unit = "ADET"
        };
    }

    /// <summary>
    /// Each of the seven strings must be non-null and at most 1000 characters. The price must parse
    /// with the invariant culture and be non-negative: "125.50" passes, while "125,50" fails
    /// because thousands separators are not allowed.
    /// </summary>
    public void Validate()
    {
        foreach (var value in new[] { name, barcode, code, price, date, vat, unit })
            if (value == null || value.Length > 1000) throw new Exception("Ürün bilgisi geçersiz veya çok uzun.");
        decimal amount;if(!decimal.TryParse(price,NumberStyles.Float,CultureInfo.InvariantCulture,out amount)||amount<0)throw new Exception("Geçerli satış fiyatı gerekli.");
    }
}

public class DesktopField
{
    public string key = "text";
    public string text = "";
    public string font = "Arial";
    public string align = "center";
    public float x = 3;
    public float y = 2;
    public float width = 74;
    public float height = 6;
    public float point = 10;
    public bool bold = false;
    public bool visible = true;
    /// <summary>
    /// Gives the readable field name used in validation error messages.
    /// </summary>
    public override string ToString() { return DesktopRenderer.Title(key) + (key == "text" ? ": " + text : ""); }
}

public class DesktopTemplate
{
    public string id = "default-80x38";
    public string name = "80 × 38 Standart";
    /// <summary>
    /// Sizes are in millimetres, like the field positions.
    /// </summary>
    public float width = 80, height = 38;
    public bool showTime = false;
    public List<DesktopField> fields = new List<DesktopField>();
    public override string ToString() { return name; }
    /// <summary>
    /// The seven fields come in a fixed order that code elsewhere reads by index; vat and unit
    /// start hidden on the top row beside the name.
    /// </summary>
    public static DesktopTemplate Default()
    {
        return new DesktopTemplate
        {
            fields = new List<DesktopField>
            {
                new DesktopField{key="name",y=2,height=6,point=10,bold=true},
                new DesktopField{key="price",y=8,height=14,point=28,bold=true},
                new DesktopField{key="barcode",x=8,y=23,width=64,height=8,point=7},
                new DesktopField{key="code",y=32,width=37,height=5,point=6,align="left"},
                new DesktopField{key="date",x=40,y=32,width=37,height=5,point=6,align="right"},
                new DesktopField{key="vat",y=2,width=24,height=5,point=7,visible=false},
                new DesktopField{key="unit",x=55,y=2,width=22,height=5,point=7,visible=false}
            }
        };
    }
    public void Validate()
    {
        if (!DesktopRenderer.Finite(width) || !DesktopRenderer.Finite(height) || width < 20 || width > 200 || height < 15 || height > 200)
            throw new Exception("Etiket ölçüsü: en 20–200, boy 15–200 mm olmalı.");
        // A template may hold at most 50 fields.
        if (string.IsNullOrWhiteSpace(id) || id.Length > 100 || string.IsNullOrWhiteSpace(name) || name.Length > 100 || fields == null || fields.Count > 50)
            throw new Exception("Tasarım adı/alan sayısı geçersiz.");
        foreach (var field in fields)
        {
            // Key, text, font and alignment are checked for hidden fields too; only geometry is
            // skipped for them.
            if (field == null || !DesktopRenderer.Keys.Contains(field.key) || field.text == null || field.text.Length > 1000 ||
                string.IsNullOrWhiteSpace(field.font) || field.font.Length > 100 ||
                !new[] { "left", "center", "right" }.Contains(field.align)) throw new Exception("Alan ayarları geçersiz.");
            if (!field.visible) continue;
            var values = new[] { field.x, field.y, field.width, field.height, field.point };
            // Each visible box must sit inside the label, with 0.01 mm slack for float rounding,
            // and use 5–60 point text. For example x 100 with width 74 on an 80 mm label fails.
            if (values.Any(value => !DesktopRenderer.Finite(value)) || field.x < 0 || field.y < 0 || field.width <= 0 || field.height <= 0 ||
                field.x + field.width > width + .01f || field.y + field.height > height + .01f || field.point < 5 || field.point > 60)
                throw new Exception(field + ": alan sınırı veya punto geçersiz.");
        }
    }
}

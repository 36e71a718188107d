/*
 * Loads, checks and saves a JSON catalog of label designs kept beside the executable, and renders
 * one design for a product into a 203 dpi bitmap. Get picks a DesktopTemplate, and Render draws
 * each visible field's value either as text or as a Code 128 barcode. PrintLayout then works in
 * hundredths of an inch. It intersects the page with the printer's printable area and measures the
 * inked bounds of the bitmap. It refuses to place the label when that ink would fall outside the
 * area.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using ZXing;
using ZXing.Common;

public class TemplateCatalog {
  public string defaultId = "default-80x38";
  public List<DesktopTemplate> templates = new List<DesktopTemplate> { DesktopTemplate.Default() };
  public static string PathName { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "label-templates.json"); } }
  public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
  public static TemplateCatalog Load() {
    // A missing file yields a fresh catalog holding the built-in default. Either way Validate
    // runs, so a malformed file throws instead of loading.
    TemplateCatalog c = File.Exists(PathName) ? Json.Deserialize<TemplateCatalog>(File.ReadAllText(PathName, Encoding.UTF8)) : new TemplateCatalog();
    c.Validate(); return c;
  }
  public void Validate() {
    // Rules: 1 to 30 templates with distinct ids. Every template must then pass its own check, and
    // defaultId must name one of them.
    if (templates == null || templates.Count < 1 || templates.Count > 30 || templates.Select(t => t.id).Distinct().Count() != templates.Count) throw new Exception("Tasarım listesi geçersiz.");
    foreach (var t in templates) t.Validate();
    if (!templates.Any(t => t.id == defaultId)) throw new Exception("Varsayılan tasarım bulunamadı.");
  }
  public void Save() {
    // The JSON is written to a .tmp file first and then swapped in, with File.Replace keeping the
    // previous catalog as .bak, so an interrupted write never truncates the live file. Replace
    // needs an existing destination, hence Move on the first save.
    Validate(); string tmp = PathName + ".tmp"; File.WriteAllText(tmp, Json.Serialize(this), Encoding.UTF8);
    if (File.Exists(PathName)) File.Replace(tmp, PathName, PathName + ".bak"); else File.Move(tmp, PathName);
  }
  /// <summary>
  /// A null or empty id falls back to defaultId.
  /// </summary>
  public DesktopTemplate Get(string id) { var t = templates.FirstOrDefault(x => x.id == (String.IsNullOrEmpty(id) ? defaultId : id)); if (t == null) throw new Exception("Seçilen etiket tasarımı bulunamadı; tasarımları yenileyin."); return t; }
  /// <summary>
  /// Lowercase hex SHA-256 (64 characters) of the template's JSON form, so any change to a
  /// serialized property changes the revision.
  /// </summary>
  public static string Revision(DesktopTemplate t) { using (var sha = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Json.Serialize(t)))).Replace("-", "").ToLowerInvariant(); }
}
public static class DesktopRenderer {
  public const float Dpi = 203f, DotsPerMm = Dpi/25.4f;
  public static readonly string[] Keys = { "name", "price", "barcode", "code", "date", "vat", "unit", "text" };
  public static bool Finite(float v) { return !Single.IsNaN(v) && !Single.IsInfinity(v); }
  public static string Title(string k) { switch (k) { case "name": return "Stok adı"; case "price": return "Satış fiyatı"; case "barcode": return "Barkod"; case "code": return "Stok kodu"; case "date": return "Fiyat değiştirme tarihi"; case "vat": return "KDV oranı"; case "unit": return "Birim"; default: return "Manuel metin"; } }
  public static string Value(DesktopField f, DesktopTemplate t, LabelProduct p) {
    // The price is parsed with a dot decimal and formatted Turkish-style, e.g. "12.5" becomes
    // "12,50 ₺". A non-numeric price makes Decimal.Parse throw. An empty VAT gives an empty
    // string.
    switch (f.key) { case "name": return p.name; case "barcode": return p.barcode; case "price": return Decimal.Parse(p.price, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture).ToString("0.00", System.Globalization.CultureInfo.GetCultureInfo("tr-TR")) + " ₺"; case "code": return "Stok: " + p.code; case "vat": return String.IsNullOrWhiteSpace(p.vat) ? "" : "KDV: %" + p.vat; case "unit": return p.unit;
      // The date tries the four formats in order. If none matches, the raw text is shown after the
      // prefix. showTime decides whether the time part is kept.
      case "date": DateTime d; string q = DateTime.TryParseExact(p.date, new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.FFFFFFF", "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy" }, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d) ? d.ToString(t.showTime ? "dd.MM.yyyy HH:mm:ss" : "dd.MM.yyyy") : p.date; return "Fiyat: " + q; default: return f.text; }
  }
  public static Bitmap Render(DesktopTemplate t, LabelProduct p) {
    // The pixel size is truncated from millimetres at DotsPerMm (about 8 dots per mm). Example:
    // 80 × 38 mm gives 639 × 303 px.
    t.Validate(); p.Validate(); Bitmap bmp = new Bitmap((int)(t.width * DotsPerMm), (int)(t.height * DotsPerMm)); bmp.SetResolution(Dpi, Dpi);
    // Any failure disposes the bitmap before rethrowing, so only a fully drawn bitmap reaches the
    // caller, who then owns it.
    try { using (var g = Graphics.FromImage(bmp)) { g.Clear(Color.White); g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
      foreach (var f in t.fields.Where(x => x.visible)) { string txt = Value(f, t, p); RectangleF r = new RectangleF(f.x * DotsPerMm, f.y * DotsPerMm, f.width * DotsPerMm, f.height * DotsPerMm);
        // Points become pixels at 203/72, so 10 pt is about 28.2 px.
        using (var font = new Font(f.font, f.point * Dpi / 72f, f.bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel))
        using (var sf = new StringFormat(StringFormat.GenericTypographic) { Alignment = f.align == "left" ? StringAlignment.Near : f.align == "right" ? StringAlignment.Far : StringAlignment.Center, LineAlignment = StringAlignment.Center }) {
          // Barcode text must be printable ASCII of at most 80 characters. The field is split into
          // a bar band hh pixels tall above a text strip 1.3 line heights tall, and hh must be at
          // least 8 px. Bars come from row 0 of the matrix: each run of dark modules is filled as
          // one rectangle the full band height. A matrix wider than the field, margin included,
          // throws.
          if (f.key == "barcode" && !String.IsNullOrEmpty(txt)) { if (txt.Length > 80 || txt.Any(c => c < 32 || c > 126)) throw new Exception("Code 128 barkod geçersiz."); float textH = font.GetHeight(g) * 1.3f; int w = (int)r.Width, hh = (int)(r.Height - textH); if (hh < 8) throw new Exception("Barkod alanı çok kısa."); BitMatrix m = new MultiFormatWriter().encode(txt, BarcodeFormat.CODE_128, w, hh, new Dictionary<EncodeHintType, object> { { EncodeHintType.MARGIN, 10 } }); if (m.Width > w) throw new Exception("Barkod alanı çok dar."); for (int x = 0; x < m.Width;) { if (!m[x,0]) { x++; continue; } int s = x; while (x < m.Width && m[x,0]) x++; g.FillRectangle(Brushes.Black, (int)r.X + s, (int)r.Y, x - s, hh); } g.DrawString(txt, font, Brushes.Black, new RectangleF(r.X, r.Y + hh, r.Width, textH), sf); }
          else { SizeF measuredText = g.MeasureString(txt, font, new SizeF(r.Width, 10000), sf); if (measuredText.Height > r.Height + 1 || measuredText.Width > r.Width + 1) throw new Exception(f.ToString() + ": metin sığmıyor; alanı büyütün veya puntoyu küçültün."); g.DrawString(txt, font, Brushes.Black, r, sf); }
        }
      } } return bmp; } catch { bmp.Dispose(); throw; }
  }
}
internal static class PrintLayout {
  /// <summary>
  /// Hundredths of an inch, e.g. 25.4 mm gives 100 units.
  /// </summary>
  public static float Units(float mm) { return mm * 100 / 25.4f; }
  public static float Mm(float units) { return units * 25.4f / 100; }
  /// <summary>
  /// The optional clip counts only when all its values are finite and its size is positive. It is
  /// shifted by the hard margins before intersecting. An empty result throws.
  /// </summary>
  public static RectangleF Area(RectangleF page, RectangleF printable, RectangleF? clip, float hardX, float hardY) {
    RectangleF area = RectangleF.Intersect(page, printable);
    if (clip.HasValue) { RectangleF c = clip.Value; if (DesktopRenderer.Finite(c.X) && DesktopRenderer.Finite(c.Y) && DesktopRenderer.Finite(c.Width) && DesktopRenderer.Finite(c.Height) && c.Width > 0 && c.Height > 0) { c.Offset(hardX, hardY); area = RectangleF.Intersect(area, c); } }
    if (area.Width <= 0 || area.Height <= 0) throw new Exception("Yazıcı geçerli bir basılabilir alan bildirmedi. Windows yazıcı sürücüsünü kontrol edin."); return area;
  }
  /// <summary>
  /// The source is redrawn onto white in 32bpp ARGB, so transparent pixels read as white. A pixel
  /// is ink when any colour byte is below 250. The box is scaled from pixels to width/height, e.g.
  /// ink spanning pixels 10 to 628 of 639 across 314.96 units gives X ≈ 4.93 and width ≈ 305.1.
  /// </summary>
  public static RectangleF Ink(Bitmap source, float width, float height) {
    using (Bitmap copy = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb)) {
      using (Graphics g = Graphics.FromImage(copy)) { g.Clear(Color.White); g.DrawImage(source, new Rectangle(0, 0, copy.Width, copy.Height), 0, 0, source.Width, source.Height, GraphicsUnit.Pixel); }
      BitmapData d = copy.LockBits(new Rectangle(0, 0, copy.Width, copy.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
      int minX = copy.Width, maxX = -1, minY = copy.Height, maxY = -1;
      // Rows are copied one at a time from Scan0 plus y × Stride, because the stride can include
      // padding beyond the row's pixels.
      try { byte[] row = new byte[copy.Width * 4]; for (int y = 0; y < copy.Height; y++) { System.Runtime.InteropServices.Marshal.Copy(IntPtr.Add(d.Scan0, y * d.Stride), row, 0, row.Length); for (int x = 0; x < copy.Width; x++) { int i = x * 4; if (row[i] < 250 || row[i + 1] < 250 || row[i + 2] < 250) { minX = Math.Min(minX, x); maxX = Math.Max(maxX, x); minY = Math.Min(minY, y); maxY = Math.Max(maxY, y); } } } }
      finally { copy.UnlockBits(d); }
      // A completely white label has no ink box, so printing stops here.
      if (maxX < 0) throw new Exception("Etiket boş; yazdırılacak alan yok.");
      return new RectangleF(minX * width / copy.Width, minY * height / copy.Height, (maxX - minX + 1) * width / copy.Width, (maxY - minY + 1) * height / copy.Height);
    }
  }
  public static RectangleF Label(float width, float height, RectangleF ink, RectangleF area, float hardX, float hardY) {
    // Ink may overhang the area by up to 0.4 units (about 0.1 mm) before printing is stopped.
    if (ink.Left < area.Left - .4f || ink.Top < area.Top - .4f || ink.Right > area.Right + .4f || ink.Bottom > area.Bottom + .4f) throw new Exception("Etiket içeriği yazıcının basılabilir alanına sığmıyor; kesilmesini önlemek için baskı durduruldu. Etiket: " + Mm(width).ToString("0.0") + " × " + Mm(height).ToString("0.0") + " mm. Basılabilir alan: soldan " + Mm(area.X).ToString("0.0") + ", üstten " + Mm(area.Y).ToString("0.0") + ", en " + Mm(area.Width).ToString("0.0") + ", boy " + Mm(area.Height).ToString("0.0") + " mm. Windows yazıcı tercihlerindeki etiket ölçüsü/baskı alanını ve medya kalibrasyonunu kontrol edin.");
    // The label starts at minus the hard margins, which puts its corner at the page corner when
    // the graphics origin sits at the hard margin.
    return new RectangleF(-hardX, -hardY, width, height);
  }
}

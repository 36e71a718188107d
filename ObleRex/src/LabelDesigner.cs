/*
 * Shows a window for editing label designs held in a catalog, where each design has a size and a
 * list of positioned fields. Every edit writes straight into the current template, then sets
 * `dirty` and rebuilds the preview bitmap from the template and an example product; the canvas
 * paints that bitmap scaled into `page`. While code fills the controls, the `updating` flag mutes
 * their change handlers so that loading a template or field writes nothing back. The user can drag
 * fields with the mouse, and those moves are converted from pixels to millimetres through `page`,
 * which is set only by painting. Saving writes the catalog, and closing with unsaved changes asks
 * whether to save first.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

class LabelDesigner : Form {
    TemplateCatalog catalog;
    DesktopTemplate template;
    LabelProduct example;
    ComboBox designs, font, align;
    ListBox fields;
    PictureBox canvas;
    Label note;
    TextBox name, manual;
    NumericUpDown width, height, x, y, fw, fh, point;
    CheckBox visible, bold, time;
    /// <summary>
    /// `updating` is raised while code sets control values so their handlers skip writing back;
    /// `dirty` marks unsaved edits and is checked in FormClosing.
    /// </summary>
    bool updating, dirty;
    DesktopField selected;
    Bitmap bitmap;
    /// <summary>
    /// Label area in canvas pixels, set in PaintCanvas; it stays empty until the first paint, and
    /// FieldRect and the mouse handlers depend on it.
    /// </summary>
    RectangleF page;
    /// <summary>
    /// Drag offsets are measured from the start point and the field's start position, not step by
    /// step, so rounding to 0.1 mm does not build up.
    /// </summary>
    Point dragStart;
    float dragX, dragY;
    bool dragging;
    /// <summary>
    /// May be null, and then the test print button is disabled.
    /// </summary>
    readonly Func<DesktopTemplate, LabelProduct, string> testPrint;

    public LabelDesigner(Func<DesktopTemplate, LabelProduct, string> print, Func<string> printerInfo = null) {
        example = LabelProduct.Example();
        testPrint = print;
        catalog = TemplateCatalog.Load();
        template = catalog.Get(null);
        Text = "SOLSANIX · Etiket Tasarımı";
        ClientSize = new Size(1160, 740);
        MinimumSize = new Size(980, 650);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 10f);
        BackColor = Color.FromArgb(241,245,249);
        Icon = new Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SolsaNix.ico"));
        // Three rows: a 140 px toolbar across both columns, the canvas beside a 330 px side panel,
        // and a 48 px status line.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Padding = new Padding(16) };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,330f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,140f));
        root.RowStyles.Add(new RowStyle(SizeType.Percent,100f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,48f));
        Controls.Add(root);
        var top = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true };
        root.Controls.Add(top, 0, 0); root.SetColumnSpan(top,2);
        designs = new ComboBox { Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
        top.Controls.Add(designs); designs.SelectedIndexChanged += delegate {
            // The guard stops ReloadDesigns, which calls LoadTemplate itself, from loading twice
            // when it sets SelectedItem.
            if (!updating) { template = (DesktopTemplate)designs.SelectedItem; LoadTemplate(); }
        };
        AddButton(top, "Yeni tasarım", delegate {
            if (catalog.templates.Count >= 30) { Warn("En fazla 30 tasarım kaydedebilirsiniz."); return; }
            // The JSON round trip makes a deep copy, so the new design shares no field objects
            // with its source; it then gets a fresh id and its own name.
            var copy = TemplateCatalog.Json.Deserialize<DesktopTemplate>(TemplateCatalog.Json.Serialize(template));
            copy.id = Guid.NewGuid().ToString("N"); copy.name = "Yeni tasarım " + (catalog.templates.Count + 1);
            catalog.templates.Add(copy); template = copy; dirty = true; ReloadDesigns();
        });
        AddButton(top, "Varsayılan yap", delegate { catalog.defaultId = template.id; dirty = true; RefreshPreview(); });
        AddButton(top, "Tasarımı sil", delegate {
            // At least one design must remain, because afterwards `templates[0]` becomes the
            // current design and, if needed, the default.
            if (catalog.templates.Count == 1) { Warn("Son tasarım silinemez."); return; }
            if (MessageBox.Show(this, "Bu tasarım silinsin mi?", "SOLSANIX", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            catalog.templates.Remove(template);
            if (catalog.defaultId == template.id) catalog.defaultId = catalog.templates[0].id;
            template = catalog.templates[0]; dirty = true; ReloadDesigns();
        });
        var printerInfoButton = AddButton(top, "Yazıcı bilgileri", delegate {
            try {
                // Only reachable when printerInfo was supplied, since the button is disabled
                // otherwise; any exception from it is shown as a warning.
                var details = printerInfo();
                using (var form = new Form { Text="Yazıcı ölçüleri ve baskı alanı", Width=620, Height=460, StartPosition=FormStartPosition.CenterParent })
                using (var info = new TextBox { Text=details, Dock=DockStyle.Fill, Multiline=true, ReadOnly=true, ScrollBars=ScrollBars.Vertical }) {
                    form.Controls.Add(info);
                    var copy = new Button { Text="Bilgileri kopyala", Dock=DockStyle.Bottom, Height=40 };
                    copy.Click += delegate { Clipboard.SetText(details); };
                    form.Controls.Add(copy); form.ShowDialog(this);
                }
            } catch (Exception x) { Warn(x.Message); }
        });
        printerInfoButton.Enabled = printerInfo != null;
        AddButton(top, "Örnek ürün", delegate { EditExample(); });
        AddButton(top, "Kaydet", delegate { Save(); });
        var test = AddButton(top, "Test baskısı", async delegate(object sender, EventArgs e) {
            var button = (Button)sender; button.Enabled = false;
            try {
                // Rendering once on the UI thread makes a template that cannot render fail here,
                // before anything is sent to the printer.
                using (var bitmap = DesktopRenderer.Render(template, example)) {}
                // The printer callback runs on a worker thread with this snapshot, so edits made
                // while printing do not reach it.
                var copy = TemplateCatalog.Json.Deserialize<DesktopTemplate>(TemplateCatalog.Json.Serialize(template));
                note.Text = await Task.Run(() => testPrint(copy, example));
            } catch (Exception x) { Warn(x.Message); } finally { button.Enabled = true; }
        });
        if (testPrint == null) test.Enabled = false;
        var metaPanel = new FlowLayoutPanel { Width=315, Height=34, WrapContents=false }; top.Controls.Add(metaPanel);
        metaPanel.Controls.Add(new Label { Text="Tasarım adı", Width=90, Height=25, TextAlign=ContentAlignment.MiddleLeft });
        name = new TextBox { Width=210 }; metaPanel.Controls.Add(name);
        // A name change only marks the design as dirty; the name does not show on the preview, so
        // no redraw is needed.
        name.TextChanged += delegate { if(!updating){template.name=name.Text;dirty=true;} };
        // Label size is limited to 20–200 mm wide and 15–200 mm high.
        width = Number(top,"En (mm)",20,200, delegate{template.width=(float)width.Value;Changed();});
        height = Number(top,"Boy (mm)",15,200, delegate{template.height=(float)height.Value;Changed();});
        time = new CheckBox { Text="Tarihte saat", AutoSize=true }; top.Controls.Add(time);
        time.CheckedChanged += delegate { if(!updating){template.showTime=time.Checked;Changed();} };
        canvas = new PictureBox { Dock=DockStyle.Fill, BackColor=Color.FromArgb(31,48,64), Cursor=Cursors.Default };
        root.Controls.Add(canvas,0,1); canvas.Paint += PaintCanvas; canvas.Resize += delegate{canvas.Invalidate();};
        // Releasing the mouse ends any drag and frees the mouse capture taken in MouseStart.
        canvas.MouseDown += MouseStart; canvas.MouseMove += MouseDrag; canvas.MouseUp += delegate{dragging=false;canvas.Capture=false;};
        var side = new FlowLayoutPanel { Dock=DockStyle.Fill, FlowDirection=FlowDirection.TopDown, WrapContents=false, AutoScroll=true, Padding=new Padding(12,0,0,0) };
        root.Controls.Add(side,1,1);
        side.Controls.Add(new Label { Text="ALANLAR · seçin ve sürükleyin", AutoSize=true, Font=new Font(Font,FontStyle.Bold) });
        fields = new ListBox { Width=295, Height=155 }; side.Controls.Add(fields);
        // Only the selection highlight changes, so redrawing the canvas is enough without
        // rebuilding the bitmap.
        fields.SelectedIndexChanged += delegate { if(!updating){selected=fields.SelectedItem as DesktopField;LoadField();canvas.Invalidate();}};
        var actions = new FlowLayoutPanel { Width=300, Height=42 }; side.Controls.Add(actions);
        // New text fields are limited to 50 per design and get a width of min(74, label width −
        // 6); for a 50 mm label that is 44 mm.
        AddButton(actions,"Metin ekle",delegate { if(template.fields.Count>=50){Warn("En fazla 50 alan olabilir.");return;} selected=new DesktopField{key="text",text="Market Adı",width=Math.Min(74,template.width-6),height=6}; template.fields.Add(selected);dirty=true;ReloadFields();});
        // Only fields with key "text" can be removed, so the built-in product fields stay in the
        // list.
        AddButton(actions,"Metni sil",delegate { if(selected!=null&&selected.key=="text"){template.fields.Remove(selected);selected=null;dirty=true;ReloadFields();}});
        visible=new CheckBox{ Text="Alanı göster", AutoSize=true }; side.Controls.Add(visible);
        visible.CheckedChanged += delegate{ if(!updating&&selected!=null){selected.visible=visible.Checked;Changed();} };
        // Each of these boxes calls ApplyField, which copies every field control into the selected
        // field, not only the one that changed.
        x=Number(side,"Soldan (mm)",0,200,ApplyField); y=Number(side,"Üstten (mm)",0,200,ApplyField);
        fw=Number(side,"Genişlik (mm)",.1m,200,ApplyField); fh=Number(side,"Yükseklik (mm)",.1m,200,ApplyField);
        point=Number(side,"Punto",5,60,ApplyField);
        side.Controls.Add(new Label{Text="Font", AutoSize=true}); font=new ComboBox{ Width=290,DropDownStyle=ComboBoxStyle.DropDownList}; using(var installed=new System.Drawing.Text.InstalledFontCollection()) foreach(var family in installed.Families) font.Items.Add(family.Name); side.Controls.Add(font); font.SelectedIndexChanged += delegate{ApplyField();};
        bold=new CheckBox{Text="Kalın yazı",AutoSize=true};side.Controls.Add(bold);bold.CheckedChanged += delegate{ApplyField();};
        align=new ComboBox{Width=290,DropDownStyle=ComboBoxStyle.DropDownList};align.Items.AddRange(new[]{"Sola","Ortala","Sağa"});side.Controls.Add(align);align.SelectedIndexChanged+=delegate{ApplyField();};
        side.Controls.Add(new Label{Text="Manuel metin (birden fazla eklenebilir)", AutoSize=true});manual=new TextBox{Width=290,Height=65,Multiline=true};side.Controls.Add(manual);manual.TextChanged+=delegate{ApplyField();};
        note=new Label{Dock=DockStyle.Fill,AutoEllipsis=true,ForeColor=Color.FromArgb(16,80,82)}; root.Controls.Add(note,0,2);root.SetColumnSpan(note,2);
        // Yes saves and keeps the window open if saving fails; Cancel keeps it open; No closes and
        // leaves the catalog file as it was.
        FormClosing += delegate(object sender, FormClosingEventArgs e) {
            if (dirty) {
                var answer = MessageBox.Show(this, "Tasarım değişiklikleri kaydedilsin mi?", "SOLSANIX", MessageBoxButtons.YesNoCancel);
                if (answer == DialogResult.Cancel) e.Cancel = true; else if (answer == DialogResult.Yes && !Save()) e.Cancel = true;
            }
        };
        FormClosed += delegate { if (bitmap != null) bitmap.Dispose(); };
        ReloadDesigns();
    }
    void Warn(string text) {
        MessageBox.Show(this, text, "SOLSANIX", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
    Button AddButton(Control p, string text, EventHandler click) {
        var b = new Button { Text = text, AutoSize = true, Height = 34 };
        b.Click += click; p.Controls.Add(b); return b;
    }
    /// <summary>
    /// Builds a labelled box with one decimal place and a 0.5 step; its callback is skipped while
    /// `updating` is set.
    /// </summary>
    NumericUpDown Number(Control p, string title, decimal min, decimal max, Action change) {
        var panel = new FlowLayoutPanel{ Width=295,Height=32,WrapContents=false }; panel.Controls.Add(new Label{Text=title,Width=130,Height=25,TextAlign=ContentAlignment.MiddleLeft});
        var n = new NumericUpDown{Width=125,Minimum=min,Maximum=max,DecimalPlaces=1,Increment=.5m}; panel.Controls.Add(n); p.Controls.Add(panel);
        n.ValueChanged += delegate { if(!updating)change(); }; return n;
    }
    /// <summary>
    /// Clamps to the box's range, because NumericUpDown.Value throws outside Minimum..Maximum; a
    /// stored width of 250 shows as 200.
    /// </summary>
    void SetNumber(NumericUpDown n, float v) { n.Value=Math.Max(n.Minimum,Math.Min(n.Maximum,(decimal)v)); }
    void Changed(){ if(updating)return; dirty=true; RefreshPreview(); }
    /// <summary>
    /// Fills the combo with the current template objects, selects the current one quietly, then
    /// loads it into the controls.
    /// </summary>
    void ReloadDesigns() {
        updating=true; designs.Items.Clear(); foreach(var t in catalog.templates) designs.Items.Add(t); designs.SelectedItem=template; updating=false; LoadTemplate();
    }
    void LoadTemplate() {
        updating=true;name.Text=template.name;SetNumber(width,template.width);SetNumber(height,template.height);time.Checked=template.showTime;updating=false;
        // Each template load starts with its first field selected, or none if it has no fields.
        selected=template.fields.FirstOrDefault(); ReloadFields();
    }
    /// <summary>
    /// Keeps the current selection if it still belongs to the template, otherwise falls back to the
    /// first field, then refreshes the field controls and the preview.
    /// </summary>
    void ReloadFields() {
        updating=true; fields.Items.Clear(); foreach(var f in template.fields) fields.Items.Add(f);
        if(selected==null||!template.fields.Contains(selected)) selected=template.fields.FirstOrDefault(); fields.SelectedItem=selected; updating=false; LoadField(); RefreshPreview();
    }
    void LoadField() {
        // Any align value other than "left" or "right" shows as centred. A font name missing from
        // the installed list leaves the combo empty, so ApplyField keeps the field's own font.
        updating=true; if(selected!=null){SetNumber(x,selected.x);SetNumber(y,selected.y);SetNumber(fw,selected.width);SetNumber(fh,selected.height);SetNumber(point,selected.point);visible.Checked=selected.visible;bold.Checked=selected.bold;font.SelectedIndex=font.Items.IndexOf(selected.font);align.SelectedIndex=selected.align=="left"?0:selected.align=="right"?2:1;manual.Text=selected.text;}
        // Manual text can be edited only for "text" fields; the side panel scrolls to the box so a
        // newly added text field is ready to type into.
        manual.Enabled=selected!=null&&selected.key=="text";updating=false;if(manual.Enabled)((ScrollableControl)manual.Parent).ScrollControlIntoView(manual);
    }
    void ApplyField() {
        // Writes every control back into the selected field; align index 0 maps to left, 2 to
        // right, and any other to center.
        if(updating||selected==null)return;selected.x=(float)x.Value;selected.y=(float)y.Value;selected.width=(float)fw.Value;selected.height=(float)fh.Value;selected.point=(float)point.Value;selected.bold=bold.Checked;selected.font=font.SelectedItem as string??selected.font;selected.align=align.SelectedIndex==0?"left":align.SelectedIndex==2?"right":"center";selected.text=manual.Text;Changed();
    }
    void RefreshPreview() {
        // The new bitmap is assigned before the old one is disposed, so painting never meets a
        // disposed image; if rendering fails, the preview is cleared and the error is shown
        // instead.
        try { var next=DesktopRenderer.Render(template,example); var old=bitmap; bitmap=next; if(old!=null)old.Dispose(); note.Text=template.width+" × "+template.height+" mm · 203 DPI · "+(catalog.defaultId==template.id?"Varsayılan · ":"")+"Alanları sürükleyin. Kaydet tüm terminallere uygulanır."; }
        catch(Exception ex){ if(bitmap!=null)bitmap.Dispose();bitmap=null; note.Text=ex.Message; }
        canvas.Invalidate();
    }
    /// <summary>
    /// Converts a field's millimetres into canvas pixels; with a 400 px page for a 50 mm label (8
    /// px/mm), x = 5 mm lands at page.X + 40.
    /// </summary>
    RectangleF FieldRect(DesktopField f){return new RectangleF(page.X+f.x*page.Width/template.width,page.Y+f.y*page.Height/template.height,f.width*page.Width/template.width,f.height*page.Height/template.height);}    
    void PaintCanvas(object sender, PaintEventArgs e) {
        // Pixels per millimetre, leaving at least 30 px on each side; for an 800×600 canvas and a
        // 50×30 mm label, min(740/50, 540/30) = 14.8, which gives a 740×444 page at (30, 78).
        float scale=Math.Min((canvas.Width-60)/template.width,(canvas.Height-60)/template.height);if(scale<=0)return;
        page=new RectangleF((canvas.Width-template.width*scale)/2,(canvas.Height-template.height*scale)/2,template.width*scale,template.height*scale);
        e.Graphics.FillRectangle(Brushes.White,page);
        // Nearest-neighbour scaling keeps the rendered dots sharp; a field is outlined only when
        // it is both selected and visible.
        if(bitmap!=null){e.Graphics.InterpolationMode=InterpolationMode.NearestNeighbor;e.Graphics.DrawImage(bitmap,page);}using(var p=new Pen(Color.FromArgb(0,180,160),2))if(selected!=null&&selected.visible){var r=FieldRect(selected);e.Graphics.DrawRectangle(p,r.X,r.Y,r.Width,r.Height);}
        e.Graphics.DrawString(template.width+" mm × "+template.height+" mm",Font,Brushes.White,page.X,page.Bottom+8);
    }
    void MouseStart(object sender, MouseEventArgs e) {
        // Among the visible fields under the pointer, the one latest in the list wins; hidden
        // fields cannot be grabbed, and clicks before the first paint are ignored.
        if(page.Width<=0)return;var field=template.fields.LastOrDefault(f=>f.visible&&FieldRect(f).Contains(e.Location));if(field==null)return;selected=field;fields.SelectedItem=field;dragStart=e.Location;dragX=field.x;dragY=field.y;dragging=true;canvas.Capture=true;
    }
    void MouseDrag(object sender, MouseEventArgs e) {
        if(!dragging||selected==null||page.Width<=0)return;
        // The pixel offset becomes millimetres and is clamped so the field stays inside the label,
        // then rounded to 0.1 mm; at 14.8 px/mm a 37 px move is 2.5 mm, and a field wider than the
        // label is pinned at 0.
        selected.x=(float)Math.Round(Math.Max(0,Math.Min(template.width-selected.width,dragX+(e.X-dragStart.X)*template.width/page.Width)),1);
        selected.y=(float)Math.Round(Math.Max(0,Math.Min(template.height-selected.height,dragY+(e.Y-dragStart.Y)*template.height/page.Height)),1);
        // LoadField sets `updating`, so updating the boxes here does not call ApplyField and
        // overwrite the dragged position.
        LoadField(); Changed();
    }
    bool Save() {
        // Reloading the designs refreshes the combo's item text after renames.
        try { catalog.Save(); dirty=false; ReloadDesigns(); note.Text="Tasarım kaydedildi; servisi yeniden başlatmanız gerekmez."; return true; }
        catch(Exception ex){ Warn(ex.Message); return false; }
    }
    void EditExample() {
        // Seven values paired with seven titles by index; the loop below depends on both arrays
        // having that length.
        string[] values = { example.name,example.barcode,example.price,example.date,example.code,example.vat,example.unit };
        string[] titles = { "Stok adı","Barkod","Satış fiyatı (125.50)","Fiyat değiştirme tarihi","Stok kodu","KDV oranı","Birim" };
        using (var form = new Form { Text="Önizleme ve test baskısı için örnek ürün", Width=480, Height=540, StartPosition=FormStartPosition.CenterParent })
        {
            var panel = new FlowLayoutPanel { Dock=DockStyle.Fill, FlowDirection=FlowDirection.TopDown, WrapContents=false, Padding=new Padding(16) };
            form.Controls.Add(panel);
            var edits = new TextBox[7];
            for (int i=0;i<7;i++) { panel.Controls.Add(new Label{Text=titles[i],AutoSize=true}); edits[i]=new TextBox{Text=values[i],Width=420};panel.Controls.Add(edits[i]); }
            // A comma in the price becomes a dot; closing the dialog without Uygula keeps the
            // previous example product.
            AddButton(panel,"Uygula",delegate{ example=new LabelProduct{name=edits[0].Text,barcode=edits[1].Text,price=edits[2].Text.Replace(',','.'),date=edits[3].Text,code=edits[4].Text,vat=edits[5].Text,unit=edits[6].Text};form.Close();RefreshPreview();});
            form.ShowDialog(this);
        }
    }

    /// <summary>
    /// Runs the designer hidden and checks dragging, showing a hidden field and adding manual text,
    /// all in memory and without saving the catalog.
    /// </summary>
    public static void SelfTest() {
        using (var designer = new LabelDesigner(null)) {
            designer.ShowInTaskbar=false; designer.Opacity=0; designer.Show(); Application.DoEvents();
            // Drawing to a bitmap fires the canvas Paint event, which sets `page` so FieldRect and
            // the mouse handlers can work.
            using (var rendered=new Bitmap(designer.Width,designer.Height)) designer.DrawToBitmap(rendered,new Rectangle(0,0,designer.Width,designer.Height));
            var field=designer.template.fields[0]; float beforeX=field.x; var rect=designer.FieldRect(field);
            int screenX=(int)(rect.X+rect.Width/2),screenY=(int)(rect.Y+rect.Height/2);
            designer.MouseStart(designer.canvas,new MouseEventArgs(MouseButtons.Left,1,screenX,screenY,0));
            designer.MouseDrag(designer.canvas,new MouseEventArgs(MouseButtons.Left,1,screenX+10,screenY+5,0));
            designer.dragging=false; designer.canvas.Capture=false;
            // The check assumes the first field has room to move right inside the label.
            if(field.x<=beforeX)throw new Exception("Sürükleme testi başarısız.");
            // With `fields.SelectedIndex` set, the next control changes are applied to the field
            // at index 5, which must exist.
            designer.fields.SelectedIndex=5; designer.visible.Checked=true; designer.y.Value=0; designer.fw.Value=20;
            if(!designer.template.fields[5].visible)throw new Exception("KDV görünürlük testi başarısız.");
            int before=designer.template.fields.Count; var add=FindButton(designer,"Metin ekle"); add.PerformClick(); designer.manual.Text="SOLSANIX MARKET";
            if(designer.template.fields.Count!=before+1 || designer.template.fields.Last().text!="SOLSANIX MARKET")throw new Exception("Manuel metin ekleme testi başarısız.");
            // Clearing `dirty` stops the save prompt from blocking the closing window.
            designer.dirty=false;designer.Close();File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"designer-self-test.txt"),"Drag, optional VAT, manual text controls OK. No saved configuration or physical printing.");
        }
    }
    /// <summary>
    /// Searches the control tree depth-first and returns the first button with that exact text, or
    /// null.
    /// </summary>
    static Button FindButton(Control c,string title){foreach(Control child in c.Controls){var b=child as Button;if(b!=null&&b.Text==title)return b;var nested=FindButton(child,title);if(nested!=null)return nested;}return null;}
    public static void RenderTest() {
        using (var designer = new LabelDesigner(null)) {
            designer.ShowInTaskbar=false; designer.Opacity=0; designer.Show(); Application.DoEvents();
            // Saves a picture of the whole window as it looks with the starting design selected.
            using (var b=new Bitmap(designer.Width,designer.Height)) {designer.DrawToBitmap(b,new Rectangle(0,0,designer.Width,designer.Height));b.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"designer-preview.png"));}
            designer.dirty=false;designer.Close();
        }
    }
}

/*
 * Runs as a local HTTP print service, a one-shot label renderer or a self-test, and Main picks the
 * mode from the command-line arguments. In service mode each authorized POST is read into a Job
 * and checked by Validate. ImageFor then builds a bitmap, either rendered from a stored template
 * plus product data or decoded from a base64 image. The bitmap is returned as a preview or sent to
 * the configured Windows printer by Print. Printed job ids go into the static States map, which
 * Save persists to jobs.json, so a repeated id gets 409 instead of a second print. A named event
 * tied to the install folder lets another process end the listening loop.
 */
using System;using System.Collections.Generic;using System.Drawing;using System.Drawing.Imaging;using System.Drawing.Printing;using System.IO;using System.Net;using System.Security.Cryptography;using System.Text;using System.Threading;using System.Web.Script.Serialization;

/// <summary>
/// Checks PrintLayout geometry, DesktopRenderer output and formatting, template validation and
/// catalog round-tripping; any failed Check throws, so Run either finishes and prints one line or
/// aborts the self-test.
/// </summary>
static class LabelTests{
 static void Check(bool value,string message){if(!value)throw new Exception("Etiket testi: "+message);}
 public static void Run(){
  RectangleF content=new RectangleF(0,0,PrintLayout.Units(80),PrintLayout.Units(38));
  RectangleF area=PrintLayout.Area(content,new RectangleF(10,10,content.Width-20,content.Height-20),null,10,10);
  RectangleF ink=new RectangleF(PrintLayout.Units(3),PrintLayout.Units(2),PrintLayout.Units(72),PrintLayout.Units(34));
  float mm=PrintLayout.Units(1f);
  // With a 1 mm hard margin on each side, the check below expects Label to return an origin of
  // minus 1 mm on both axes, compensating for the shifted printable area.
  area=PrintLayout.Area(content,new RectangleF(mm,mm,content.Width-2f*mm,content.Height-2f*mm),null,mm,mm);
  RectangleF label=PrintLayout.Label(content.Width,content.Height,ink,area,mm,mm);
  Check(Math.Abs(label.Y+mm)<.001f&&Math.Abs(label.X+mm)<.001f,"Fiziksel kenar payı konum düzeltmesi");
  // Ink reaches 2 + 34 = 36 mm, but this area is only 27 mm tall, so Label is expected to throw
  // rather than cut off the bottom rows.
  bool rejects=false;try{PrintLayout.Label(content.Width,content.Height,ink,new RectangleF(0,0,content.Width,PrintLayout.Units(27)),0,0);}catch{rejects=true;}
  Check(rejects,"Barkod/tarih kesilmesi reddi");
  // Passing a 26 mm clip as the third argument must limit the resulting area to 26 mm in height.
  RectangleF clipped=PrintLayout.Area(content,content,new RectangleF(0,0,content.Width,PrintLayout.Units(26)),0,0);
  Check(Math.Abs(PrintLayout.Mm(clipped.Height)-26)<.01f,"Gerçek Graphics clip alanı");
  DesktopTemplate t=DesktopTemplate.Default();LabelProduct p=LabelProduct.Example();
  using(var bitmap=DesktopRenderer.Render(t,p)){
   Check(bitmap.Width==639&&bitmap.Height==303,"80×38 boyut");
   RectangleF actualInk=PrintLayout.Ink(bitmap,content.Width,content.Height);
   Check(PrintLayout.Mm(actualInk.Bottom)>32,"Alt tarih/stok rasterda var");
   PrintLayout.Label(content.Width,content.Height,actualInk,content,0,0);
   var codeField=t.fields.Find(f=>f.key=="barcode");
   // The barcode field's millimetre box is scaled by DotsPerMm to crop just that region, and the
   // decoded text must equal the product's barcode.
   var codeRect=new Rectangle((int)(codeField.x*DesktopRenderer.DotsPerMm),(int)(codeField.y*DesktopRenderer.DotsPerMm),(int)(codeField.width*DesktopRenderer.DotsPerMm),(int)(codeField.height*DesktopRenderer.DotsPerMm));
   using(var crop=bitmap.Clone(codeRect,PixelFormat.Format32bppArgb)){
    var reader=new ZXing.BarcodeReader();reader.Options.TryHarder=true;var decoded=reader.Decode(crop);Check(decoded!=null&&decoded.Text==p.barcode,"Code128 çözümleme");
   }
   bitmap.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"desktop-label-test.png"));
  }
  // In the default template fields[1] is the price and fields[4] the date; the expected strings
  // pin their formatting, and switching showTime on must add the time part.
  Check(DesktopRenderer.Value(t.fields[1],t,p)=="125,50 ₺","Fiyat biçimi");
  Check(DesktopRenderer.Value(t.fields[4],t,p)=="Fiyat: 09.10.2026","Tarih biçimi");t.showTime=true;
  Check(DesktopRenderer.Value(t.fields[4],t,p).Contains("19:10:27"),"Saat");
  // Growing the label to 50 mm makes room for the VAT and unit fields moved to y 38 and two manual
  // text fields at y 44; seven default fields plus these two gives the nine counted after the
  // round-trip.
  t.height=50;t.fields[5].visible=true;t.fields[5].y=38;t.fields[6].visible=true;t.fields[6].y=38;
  t.fields.Add(new DesktopField{key="text",text="SOLSANIX MARKET",y=44,height=6,point=10});
  t.fields.Add(new DesktopField{key="text",text="",y=44,height=6,point=7});
  Check(DesktopRenderer.Value(t.fields[5],t,p)=="KDV: %10","KDV");
  Check(DesktopRenderer.Value(t.fields[6],t,p)=="ADET","Birim");
  using(var c=DesktopRenderer.Render(t,p))c.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"desktop-label-custom-test.png"));
  TemplateCatalog library=new TemplateCatalog();t.id="manual-test";library.templates.Add(t);library.defaultId=t.id;
  // A serialize-deserialize cycle followed by Validate must keep both manual text fields,
  // including the one with empty text.
  TemplateCatalog restored=TemplateCatalog.Json.Deserialize<TemplateCatalog>(TemplateCatalog.Json.Serialize(library));restored.Validate();
  Check(restored.Get(null).fields.Count==9,"Manuel metinleri saklama");
  string firstRevision=TemplateCatalog.Revision(t);
  // Revision must change whenever any field's text changes.
  t.fields[7].text="YENİ MARKET";Check(firstRevision!=TemplateCatalog.Revision(t),"Tasarım sürümü");
  // An x of 100 mm lies past the template width, so Validate must reject it.
  t.fields[7].x=100;bool rejected=false;try{t.Validate();}catch{rejected=true;}Check(rejected,"Sınır dışı alan");
  DesktopTemplate notFinite=DesktopTemplate.Default();notFinite.width=float.NaN;rejected=false;try{notFinite.Validate();}catch{rejected=true;}Check(rejected,"NaN ölçü");
  // A 200-character name must make Render throw instead of drawing text outside its field.
  LabelProduct unsafeValue=LabelProduct.Example();unsafeValue.name=new string('W',200);rejected=false;
  try{using(var unsafeRender=DesktopRenderer.Render(DesktopTemplate.Default(),unsafeValue)){}}catch{rejected=true;}
  Check(rejected,"Metin taşma");
  Console.WriteLine("Desktop label renderer, barcode, VAT, unit, manual text, catalog and revision tests OK.");
 }
}

/// <summary>
/// Defaults apply when config.json omits a field; Main accepts the file only when ApiKey has at
/// least 16 characters and Port is within 1–65535.
/// </summary>
sealed class Config{public int Port = 8088;public string ApiKey = "";public string Printer = "EPSON L3250 Series";public string Host="";public string Mode="A4";}
sealed class Job
{
 /// <summary>
 /// For format "product-v1" the label is rendered from product and a stored template. Otherwise png
 /// carries a base64 image and widthMm/heightMm give its size. For product jobs ImageFor overwrites
 /// size, templateId and templateRevision, so replies report the values actually used.
 /// </summary>
 public string jobId, printer, mode;public float widthMm, heightMm;public int copies;public string png, format, templateId, templateRevision;public LabelProduct product;
}

class ControlSignal
{
 /// <summary>
 /// SHA-256 of the lower-cased base folder, cut to 24 hex characters, gives every install folder
 /// its own session-local event name, which Main waits on to stop.
 /// </summary>
 public static string Name{get{using(SHA256 sha=SHA256.Create())return "Local\\SolsaNixStop_"+BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(AppDomain.CurrentDomain.BaseDirectory.ToLowerInvariant()))).Replace("-","").Substring(0,24);}}
}

sealed class Program
{
 /// <summary>
 /// The raised MaxJsonLength lets base64 images near the 4,000,000-byte request limit deserialize.
 /// </summary>
 static JavaScriptSerializer Json = new JavaScriptSerializer{MaxJsonLength=6000000};static string Folder = AppDomain.CurrentDomain.BaseDirectory;
 /// <summary>
 /// Maps job id to "submitting", "queued" or "uncertain"; only the single request loop touches it.
 /// </summary>
 static Dictionary<string,string> States = new Dictionary<string,string>();
 static void Reply(HttpListenerContext c, int status, object data)
 {c.Response.StatusCode=status;c.Response.ContentType="application/json; charset=utf-8";byte[] b=Encoding.UTF8.GetBytes(Json.Serialize(data));c.Response.ContentLength64=b.Length;
  try{c.Response.OutputStream.Write(b,0,b.Length);}finally{c.Response.Close();}}
 /// <summary>
 /// The data is written to a temporary file and then swapped in, so a failed write leaves the
 /// previous jobs.json intact.
 /// </summary>
 static void Save(){string path=Path.Combine(Folder,"jobs.json"),temp=path+".tmp";File.WriteAllText(temp,Json.Serialize(States),Encoding.UTF8);if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);}
 static void Validate(Job j)
 {Guid id;if(j==null||!Guid.TryParse(j.jobId,out id))throw new Exception("Geçerli iş kimliği gerekli.");if(j.copies<1||j.copies>100)throw new Exception("Adet 1–100 arasında olmalı.");if(j.mode!="A4"&&j.mode!="LABEL")throw new Exception("Baskı türü geçersiz.");
  if(j.format=="product-v1"){if(j.product==null)throw new Exception("Ürün verileri eksik.");j.product.Validate();}
  else{if(!string.IsNullOrEmpty(j.format))throw new Exception("Etiket veri formatı desteklenmiyor.");if(!DesktopRenderer.Finite(j.widthMm)||!DesktopRenderer.Finite(j.heightMm)||j.widthMm<20||j.widthMm>200||j.heightMm<15||j.heightMm>200)throw new Exception("Etiket ölçüsü geçersiz.");if(string.IsNullOrWhiteSpace(j.png))throw new Exception("Etiket görseli eksik.");}}
 static Bitmap ImageFor(Job job)
 {
  // A revision sent from an earlier preview must still match the stored template, so the printed
  // label equals what the user saw. After that the template's size and identity are copied onto
  // the job.
  if(job.format=="product-v1"){var template=TemplateCatalog.Load().Get(job.templateId);if(!string.IsNullOrEmpty(job.templateRevision)&&job.templateRevision!=TemplateCatalog.Revision(template))throw new Exception("Etiket tasarımı önizlemeden sonra değişti. Önizlemeyi yenileyin.");job.widthMm=template.width;job.heightMm=template.height;job.templateId=template.id;job.templateRevision=TemplateCatalog.Revision(template);return DesktopRenderer.Render(template,job.product);}
  // Data whose first four bytes do not match the expected header is refused before Bitmap parses
  // it.
  byte[] b=Convert.FromBase64String(job.png);if(b.Length<8 || b[0]!=137 || b[1]!=80 || b[2]!=78 || b[3]!=71)throw new Exception("PNG görseli gerekli.");
  // Copying into a new Bitmap detaches the result from the MemoryStream disposed on return;
  // sources over 4096 px on either side are refused.
  using(var ms=new MemoryStream(b))using(var source=new Bitmap(ms)){if(source.Width>4096||source.Height>4096)throw new Exception("Görsel ölçüsü geçersiz.");return new Bitmap(source);}
 }
 /// <summary>
 /// Converts millimetres to hundredths of an inch, the unit of PaperSize and Margins: 25.4 mm gives
 /// 100.
 /// </summary>
 static float Units(float mm){return mm*100f/25.4f;}
 /// <summary>
 /// n items need n·size + (n−1)·gap, hence (available + gap) / (size + gap); with 190, 80 and 3 mm
 /// that is floor(193/83) = 2.
 /// </summary>
 static int Slots(float available,float size,float gap){return Math.Max(0,(int)Math.Floor((available+gap)/(size+gap)));}
 static void Print(Job job,Bitmap image)
 {var document=new PrintDocument();try{
   document.PrinterSettings.PrinterName=job.printer;
   if(!document.PrinterSettings.IsValid)throw new Exception("Windows yazıcı adı bulunamadı: "+job.printer);
   // Copies is forced to 1 because the PrintPage handler draws each copy itself and counts them
   // down in remaining.
   document.PrintController=new StandardPrintController();document.DocumentName="SOLSANIX "+job.jobId;document.PrinterSettings.Copies=1;
   document.PrinterSettings.Duplex=Duplex.Simplex;
   document.DefaultPageSettings.Landscape=false;
   document.OriginAtMargins=false;
   if(job.mode=="A4")
   {
    PaperSize a4=null;
    foreach(PaperSize s in document.PrinterSettings.PaperSizes)if(s.Kind==PaperKind.A4){a4=s;break;}
    if(a4==null)throw new Exception("Yazıcı sürücüsünde A4 kağıt bulunamadı.");
    document.DefaultPageSettings.PaperSize=a4;
    document.DefaultPageSettings.Margins=new Margins(40,40,40,40);
   }
   else
   {
    // In label mode the paper size is not set here; the driver's current size must already match
    // the job within 1 mm on both sides.
    PaperSize size=document.DefaultPageSettings.PaperSize;
    if(Math.Abs(size.Width-Units(job.widthMm))>Units(1)||Math.Abs(size.Height-Units(job.heightMm))>Units(1))throw new Exception("Windows yazıcı tercihlerindeki etiket ölçüsünü "+job.widthMm+" x "+job.heightMm+" mm yapın.");
    document.DefaultPageSettings.Margins=new Margins(0,0,0,0);
   }
   float workingWidth=Units(job.widthMm),workingHeight=Units(job.heightMm),gap=Units(3);
   // Ink gives the bounds of the image's inked pixels at working size; Label uses it to refuse
   // layouts that would cut off printed content.
   RectangleF ink=PrintLayout.Ink(image,workingWidth,workingHeight);
   if(job.mode=="LABEL")
   {
    var probePage=document.DefaultPageSettings;
    // The same Label check runs on the default page settings before Print, so a label that cannot
    // fit fails before anything is spooled.
    PrintLayout.Label(workingWidth,workingHeight,ink,PrintLayout.Area(new RectangleF(0,0,probePage.PaperSize.Width,probePage.PaperSize.Height),probePage.PrintableArea,null,probePage.HardMarginX,probePage.HardMarginY),probePage.HardMarginX,probePage.HardMarginY);
   }
   // Shared by every PrintPage call: each page draws until it runs out of room or copies, and
   // printing stops when this reaches zero.
   int remaining=job.copies;
   document.PrintPage+=delegate(object sender,PrintPageEventArgs e)
   {
    // On a printer the Display unit at scale 1 is hundredths of an inch, matching Units and the
    // page settings.
    e.Graphics.PageUnit=GraphicsUnit.Display;e.Graphics.PageScale=1;
    RectangleF work=PrintLayout.Area(e.PageBounds,e.PageSettings.PrintableArea,e.Graphics.VisibleClipBounds,e.PageSettings.HardMarginX,e.PageSettings.HardMarginY);
    // Nearest-neighbour scaling without smoothing keeps pixel edges hard, so barcode bars are not
    // blended when enlarged.
    e.Graphics.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
    e.Graphics.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.None;
    if(job.mode=="A4")
    {
     RectangleF printable=RectangleF.Intersect(work,e.MarginBounds);
     int columns=Slots(printable.Width,workingWidth,gap);
     int rows=Slots(printable.Height,workingHeight,gap);
     if(columns<1||rows<1)throw new Exception("Etiket A4 yazdırılabilir alanına sığmıyor.");
     for(int y=0;y<rows&&remaining>0;y++)
      for(int x=0;x<columns&&remaining>0;x++)
      {
       // With OriginAtMargins false, drawing coordinates start at the hard margin, so it is
       // subtracted. A negative result means the hard margin exceeds the 40-hundredths (about 10
       // mm) page margin.
       float left=printable.Left-e.PageSettings.HardMarginX+x*(workingWidth+gap),top=printable.Top-e.PageSettings.HardMarginY+y*(workingHeight+gap);
       if(left<0||top<0)throw new Exception("Yazıcının kenar boşluğu 10 mm'den büyük.");
       e.Graphics.DrawImage(image,new RectangleF(left,top,workingWidth,workingHeight),new RectangleF(0,0,image.Width,image.Height),GraphicsUnit.Pixel);
       remaining--;
      }
    }
    else{RectangleF local=PrintLayout.Label(workingWidth,workingHeight,ink,work,e.PageSettings.HardMarginX,e.PageSettings.HardMarginY);
     e.Graphics.DrawImage(image,local,new RectangleF(0,0,image.Width,image.Height),GraphicsUnit.Pixel);remaining--;}
    e.HasMorePages=remaining>0;
   };
   document.Print();
  }finally{document.Dispose();}
 }
[STAThread]
 static int Main(string[] args)
 {
  try{
   // Renders a job file from args[1] to a PNG at args[2] and prints the resolved size and template
   // on stdout; it neither checks the printer nor records the job.
   if(args.Length==3&&args[0]=="--render-job"){var request=Json.Deserialize<Job>(File.ReadAllText(args[1],Encoding.UTF8));Validate(request);using(var bitmap=ImageFor(request))bitmap.Save(args[2],ImageFormat.Png);Console.WriteLine(Json.Serialize(new{widthMm=request.widthMm,heightMm=request.heightMm,templateId=request.templateId,templateRevision=request.templateRevision}));return 0;}
   if(args.Length>0&&args[0]=="--self-test")
   {
    // Checks validation, JSON round-trips, layout arithmetic and stale-revision rejection without
    // printing.
    var base64Job=new Job{jobId=Guid.NewGuid().ToString(),printer="EPSON L3250 Series",widthMm=80,heightMm=38,copies=1,mode="A4",png="sample"};
    Validate(base64Job);var roundTrip=Json.Deserialize<Job>(Json.Serialize(base64Job));Validate(roundTrip);
    if(roundTrip.printer!=base64Job.printer)throw new Exception("Protocol round-trip failed");if(Slots(Units(190),Units(80),Units(3))!=2)throw new Exception("A4 layout test failed");
    if(Math.Abs(Units(25.4f)-100)>.001)throw new Exception("Unit conversion failed");
    base64Job.copies=0;bool zeroRejected=false;try{Validate(base64Job);}catch{zeroRejected=true;}if(!zeroRejected)throw new Exception("Invalid copies accepted");
    var product=new Job{jobId=Guid.NewGuid().ToString(),printer="EPSON L3250 Series",mode="A4",copies=2,format="product-v1",product=LabelProduct.Example()};
    Validate(product);product=Json.Deserialize<Job>(Json.Serialize(product));Validate(product);
    using(var image=ImageFor(product)){if(image.Width!=639)throw new Exception("Ürün protokolü render testi");}
    product.templateRevision="old-revision";bool staleRejected=false;try{using(var previewed=ImageFor(product)){}}catch{staleRejected=true;}if(!staleRejected)throw new Exception("Eski tasarım sürümü kabul edildi");
    LabelTests.Run();
    Console.WriteLine("Self-test OK; no physical printing performed.");return 0;
   }
   Config c=Json.Deserialize<Config>(File.ReadAllText(Path.Combine(Folder,"config.json"),Encoding.UTF8));
   if(c.ApiKey.Length<16||c.Port<1||c.Port>65535)throw new Exception("config.json servis anahtarı/port geçersiz.");
   // Loading earlier states means ids already printed before a restart are still refused as
   // duplicates.
   string stateFile=Path.Combine(Folder,"jobs.json");if(File.Exists(stateFile))States=Json.Deserialize<Dictionary<string,string>>(File.ReadAllText(stateFile));
   // A manual-reset event stays signalled once set, so the loop below exits on its next wait.
   using(var stop=new EventWaitHandle(false,EventResetMode.ManualReset,ControlSignal.Name))using(HttpListener listener=new HttpListener())
   {
    // The "+" host binds every host name on the port.
    listener.Prefixes.Add("http://+:"+c.Port+"/");listener.Start();Console.WriteLine("SOLSANIX baskı servisi hazır. Port: "+c.Port);
    while(true)
    {
     var pending=listener.BeginGetContext(null,null);
     // WaitAny reports the lowest signalled index, so the stop event at index 0 wins when both are
     // set.
     using(var receivedItem=pending.AsyncWaitHandle)if(WaitHandle.WaitAny(new WaitHandle[]{stop,receivedItem})==0)break;
     var ctx=listener.EndGetContext(pending);
     try
     {
      // Every endpoint, health included, requires the exact bearer key.
      if(ctx.Request.Headers["Authorization"]!="Bearer "+c.ApiKey){Reply(ctx,401,new{error="Servis anahtarı yanlış."});continue;}
      if(ctx.Request.HttpMethod=="GET"&&ctx.Request.Url.AbsolutePath=="/health")
       {var printerSettings=new PrinterSettings{PrinterName=c.Printer};Reply(ctx,printerSettings.IsValid?200:422,printerSettings.IsValid?(object)new{message="Servis hazır · "+c.Printer,version="0.13.1",capabilities=new[]{"product-v1","templates","preview"}}:new{error="Windows yazıcı adı bulunamadı: "+c.Printer});continue;}
      if(ctx.Request.HttpMethod=="GET"&&ctx.Request.Url.AbsolutePath=="/templates")
      {var library=TemplateCatalog.Load();var serviceTemplates=new List<object>();foreach(var template in library.templates)serviceTemplates.Add(new{id=template.id,name=template.name,width=template.width,height=template.height,revision=TemplateCatalog.Revision(template)});Reply(ctx,200,new{defaultId=library.defaultId,templates=serviceTemplates});continue;}
      if(ctx.Request.HttpMethod!="POST"||(ctx.Request.Url.AbsolutePath!="/print"&&ctx.Request.Url.AbsolutePath!="/preview")){Reply(ctx,404,new{error="İşlem bulunamadı."});continue;}
      // Refuses bodies over 4,000,000 bytes, and also requests with a negative length, which is
      // how chunked bodies report an unknown size.
      if(ctx.Request.ContentLength64<0||ctx.Request.ContentLength64>4000000){Reply(ctx,413,new{error="İstek boyutu geçersiz."});continue;}
      string text;using(StreamReader reader=new StreamReader(ctx.Request.InputStream,Encoding.UTF8))text=reader.ReadToEnd();
      Job job=Json.Deserialize<Job>(text);Validate(job);
      // Jobs may only target the printer named in config.json.
      if(job.printer!=c.Printer)throw new Exception("Bu serviste izinli yazıcı: "+c.Printer);
      // Previews render and return the image without touching States, so they can repeat freely.
      if(ctx.Request.Url.AbsolutePath=="/preview"){using(var image=ImageFor(job))using(var pngStream=new MemoryStream()){image.Save(pngStream,ImageFormat.Png);Reply(ctx,200,new{png=Convert.ToBase64String(pngStream.ToArray()),widthMm=job.widthMm,heightMm=job.heightMm,templateId=job.templateId,templateRevision=job.templateRevision});}continue;}
      // Any recorded state, including "uncertain", blocks reuse of the id, so a retry never prints
      // twice.
      if(States.ContainsKey(job.jobId)){Reply(ctx,409,new{error="Bu iş daha önce alındı ("+States[job.jobId]+"). Windows kuyruğunu kontrol edin; tekrar basılmadı."});continue;}
      if(States.Count>=10000)throw new Exception("İş günlüğü dolu. Yönetici jobs.json dosyasını arşivlemeli.");
      using(var image=ImageFor(job))
      {
       // "submitting" is saved before printing, so a crash leaves a record. Success becomes
       // "queued"; failure becomes "uncertain" and is rethrown to produce the 422 below.
       States[job.jobId]="submitting";Save();
       try{Print(job,image);States[job.jobId]="queued";Save();}
       catch{States[job.jobId]="uncertain";Save();throw;}
      }
      Reply(ctx,200,new{message="Windows yazdırma kuyruğuna gönderildi · "+job.copies+" etiket",jobId=job.jobId});
     }
     catch(Exception ex){Console.Error.WriteLine(DateTime.Now.ToString("s")+" "+ex.Message);try{Reply(ctx,422,new{error=ex.Message});}catch{}}
    }
   }
   return 0;
  }catch(Exception e){Console.Error.WriteLine(e.Message);return 1;}
 }
}

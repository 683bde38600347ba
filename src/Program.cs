/*
 * Application entry point: Main sets up Windows Forms (visual styles, text rendering and a message
 * box for unhandled UI-thread exceptions) and runs MainForm with the command-line arguments.
 * RunCli picks a windowless mode from its first argument and reads its operands by position from
 * the same array, usually the input in a[1] and the output in a[2]. The modes build an icon and
 * sample files, convert or render documents, write a text summary, or open the app's forms
 * off-screen to save screenshots.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace CadView
{
    static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length > 0 && args[0].StartsWith("--")) args = new string[0];
            if (args.Length >= 2 && args[0].StartsWith("--"))
            {
                RunCli(args);
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // This catches only exceptions raised on the UI thread, and shows just their Message
            // text.
            Application.ThreadException += delegate(object s, System.Threading.ThreadExceptionEventArgs e) { MessageBox.Show("Ошибка: " + e.Exception.Message, "CADView", MessageBoxButtons.OK, MessageBoxIcon.Error); };
            Application.Run(new MainForm(args));
        }

        /// <summary>Режимы без окна:
        ///   --convert in.dxf out.pdf|svg|png|mesh   --render-layout in.dxf|sample out.png N   --render-3d in out.png [sectionPos]
        ///   --snap-ui dir   --thumb in.dxf out.png   --info in.dxf out.txt</summary>
        static void RunCli(string[] a)
        {
            // A mode that matches no case falls through, and the method returns without writing
            // anything.
            switch (a[0])
            {
                case "--make-icon":
                    // Drawing happens on a 32-unit grid scaled to s pixels, so each unit is 8 px
                    // at s=256 and half a pixel at s=16. The caller owns the returned bitmap.
                    Func<int,Bitmap> draw=delegate(int s){
                        Bitmap b=new Bitmap(s,s);
                        using(Graphics g=Graphics.FromImage(b)){
                            g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                            g.ScaleTransform(s/32f,s/32f);
                            using(SolidBrush face=new SolidBrush(Color.FromArgb(0,99,177))) g.FillRectangle(face,1,1,30,30);
                            using(Pen p=new Pen(Color.White,2.2f)){
                                g.DrawEllipse(p,6,8,14,14);                  // окружность
                                g.DrawLine(p,4,26,28,26);                    // линия
                                g.DrawLine(p,22,6,22,26);                    // слой/оси
                            }
                            using(SolidBrush y=new SolidBrush(Color.FromArgb(255,200,60)))   // 3D-заметка в углу
                                g.FillPolygon(y,new[]{new PointF(22,4),new PointF(28,10),new PointF(22,16)});
                        } return b; };
                    // The same drawing is rendered at four sizes, largest first (256, 48, 32, 16),
                    // and all four go to IcoWriter with the target path a[1].
                    IcoWriter.Write(a[1],new[]{draw(256),draw(48),draw(32),draw(16)});
                    return;
                case "--make-samples":
                    // CreateDirectory does not fail if the folder already exists, so the samples
                    // can be made again into the same folder.
                    Directory.CreateDirectory(a[1]);
                    new DxfOut(Samples.Bracket()).Save(Path.Combine(a[1],"Кронштейн.dxf"),0);
                    Samples.WriteStl(Samples.Part(),Path.Combine(a[1],"Деталь.stl"));
                    return;
                case "--convert":
                {
                    var d=Importers.Open(a[1]);
                    // The page is 297 by 210. An optional fourth argument replaces the default
                    // raster width.
                    var o=new ExportOptions{PageW=297,PageH=210};
                    if(a.Length>3)o.RasterWidth=int.Parse(a[3]);
                    // Only layout index 0 of the opened document is exported.
                    Exporter.Save(d,0,a[2],o);
                    return;
                }
                case "--render-layout":
                {
                    // The literal argument "sample" uses the built-in bracket document instead of
                    // reading a file.
                    CadDoc d=a[1]=="sample"?Samples.Bracket():Importers.Open(a[1]);
                    // a[3] is the layout index and is parsed with the current culture. The image
                    // is 1600 px wide.
                    Exporter.SaveRaster(d,int.Parse(a[3]),a[2],new ExportOptions{RasterWidth=1600});
                    return;
                }
                case "--render-3d":
                {
                    var d=Importers.Open(a[1]);
                    var v=new Viewer3D(); v.SetMesh(d.Mesh);
                    // The section position is parsed with the invariant culture, so "12.5" reads
                    // the same in any locale. Axis 0 is set only when a position is given.
                    if(a.Length>3){v.SectionAxis=0;v.SectionPos=double.Parse(a[3],System.Globalization.CultureInfo.InvariantCulture);}
                    using(var bmp=v.Render(1200,800)) bmp.Save(a[2],System.Drawing.Imaging.ImageFormat.Png);
                    return;
                }
                case "--snap-ui":
                {
                    // пересъёмка скриншотов окон приложения.
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    string dir=a[1];
                    Action<Control,string> snap=delegate(Control c,string name){
                        // Twenty passes of DoEvents with 25 ms sleeps (about 0.5 s) let pending
                        // paints finish. DrawToBitmap then captures the control's own rendering,
                        // even though it is off-screen.
                        for(int i=0;i<20;i++){ Application.DoEvents(); System.Threading.Thread.Sleep(25); }   // дать дорисоваться GL
                        using(var bmp=new Bitmap(c.Width,c.Height)){ c.DrawToBitmap(bmp,new Rectangle(0,0,c.Width,c.Height)); bmp.Save(Path.Combine(dir,name)); }
                    };
                    // Every form is placed manually at (-5000, -5000) and kept out of the taskbar,
                    // so the screenshots are taken without anything appearing on the desktop.
                    Func<Form,Form> off=delegate(Form f){ f.StartPosition=FormStartPosition.Manual; f.Location=new Point(-5000,-5000); f.ShowInTaskbar=false; return f; };
                    // 3D: снимки после Shown, окно в обычном размере.
                    var mf=off(new MainForm(new[]{Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Samples","Деталь.stl")}));
                    // A normal window state with a fixed size keeps the 3D screenshot at 1500 by
                    // 900.
                    mf.WindowState=FormWindowState.Normal; mf.Width=1500; mf.Height=900;
                    mf.Shown+=delegate{
                        // BeginInvoke defers the captures until after the Shown handler returns,
                        // which lets the form finish showing first.
                        mf.BeginInvoke(new Action(delegate{
                            snap(mf,"ui_3d.png");
                            var batch=off(new BatchForm(Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Samples"))));
                            batch.Show(); snap(batch,"ui_batch.png"); batch.Close();
                            var th=off(new ThumbsForm(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Samples"))));
                            // The thumbnails form gets about 4 s of message pumping (80 × 50 ms)
                            // on top of snap's own wait before it is captured.
                            th.Show(); for(int i=0;i<80;i++){ Application.DoEvents(); System.Threading.Thread.Sleep(50); } snap(th,"ui_thumbs.png"); th.Close();
                            // «ревизия с заказчиком»: заказчик присылает ту же скобу с правками.
                            var a1=Samples.Bracket();
                            // Both documents come from the same generator, so the differences the
                            // comparison finds come only from the edits below.
                            var b2=Samples.Bracket(); var es=b2.Layouts[0].Entities;
                            es.RemoveAt(2);                                      // «стёр» поручень
                            es[0].Transform(M2.Translate(0,0));                  // (вид тот же)
                            ((LwPolyE)es[0]).V[3].P=new Pt(420,60);              // сдвинул вершину контура
                            es.Add(new CircleE{C=new Pt(200,100),Rad=15,Layer="Контур",Handle="FFF1"});   // дорисовал новый элемент
                            var res=Compare.Run(a1,b2,true,true,true,true,true);
                            a1.FileName="Кронштейн_v1.dxf"; b2.FileName="Кронштейн_v2.dxf";
                            var cf=off(new CompareForm(a1,b2,res){WindowState=FormWindowState.Normal,Width=1300,Height=760});
                            cf.Show(); snap(cf,"ui_compare.png"); cf.Close();
                            // Closing mf ends the message loop started below, and RunCli then
                            // returns.
                            mf.Close();
                        }));
                    };
                    Application.Run(mf);
                    return;
                }
                case "--thumb":
                {
                    // Writes one 256-pixel thumbnail of the input as a PNG.
                    using(var bmp=ThumbsForm.Thumb(a[1],256)) bmp.Save(a[2],System.Drawing.Imaging.ImageFormat.Png);
                    return;
                }
                case "--info":
                {
                    var d=Importers.Open(a[1]);
                    var sb=new System.Text.StringBuilder();
                    sb.AppendLine("Версия: "+d.Version+"; слоёв "+d.Layers.Count+"; блоков "+d.Blocks.Count+"; листов "+d.Layouts.Count);
                    foreach(var lay in d.Layouts)
                        sb.AppendLine("  "+lay.Name+": "+lay.Entities.Count+" объектов; "+string.Join(", ",lay.Entities.GroupBy(e=>e.Type).Select(g=>g.Key+"×"+g.Count())));
                    // The list of unsupported types appears only when at least one unsupported
                    // entity was counted.
                    if(d.Unsupported>0) sb.AppendLine("Не поддержано: "+string.Join(", ",d.UnsupportedTypes.Select(x=>x.Key+"×"+x.Value)));
                    if(d.Is3D) sb.AppendLine("3D: "+d.Mesh.TriCount+" треугольников, частей "+d.Mesh.Parts.Count);
                    // The size is taken from layout 0 only. The "0.###" format prints at most
                    // three decimals, so 120.5 prints as "120.5" and 100 as "100".
                    var e0=d.Extents(0);
                    sb.AppendLine("Габарит: "+e0.Width.ToString("0.###")+" × "+e0.Height.ToString("0.###"));
                    // Encoding.UTF8 writes a byte order mark and keeps the Cyrillic labels
                    // readable.
                    File.WriteAllText(a[2],sb.ToString(),System.Text.Encoding.UTF8);
                    return;
                }
            }
        }
    }
}

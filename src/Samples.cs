/*
 * Builds demonstration data: a 2-D drawing document of a bracket and a 3-D triangle mesh of a
 * plate part. The mesh can be saved as binary STL. Bracket calls LinearDim for each dimension.
 * LinearDim puts the dimension graphics into a new block and adds a DIMENSION entity that refers
 * to that block by name. The static counter dimN names those blocks and is reset at the start of
 * Bracket, so each new document numbers them from *D1. Part fills its mesh group by group through
 * Box and Tube, calling Begin before each group. The file also writes multi-frame .ico files and
 * holds fixed UI colours.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;

namespace CadView {
    // ——— Эталонный чертёж «Кронштейн» ———
    public static class Samples {
        // Линейный размер с выносными линиями, стрелками и текстом по центру
        static int dimN;
        /// <summary>
        /// Points a and b are measured along X, or along Y when vertical is set. h sets the
        /// extension overshoot (0.6h), the arrow length (h) and the text height, and off places the
        /// dimension line. The block is stored in d.Blocks under its name, replacing any block with
        /// the same key, and only the DimensionE goes into outp.
        /// </summary>
        public static void LinearDim(CadDoc d, List<Entity> outp, Pt a, Pt b, double off, double h, string layer, bool vertical=false){
            Pt u = vertical? new Pt(0,1,0) : new Pt(1,0,0),
               n = vertical? new Pt(-1,0,0): new Pt(0,1,0);
            // расчёт проекций вдоль u
            double p1 = a.X*u.X+a.Y*u.Y, p2 = b.X*u.X+b.Y*u.Y;
            // For horizontal dimensions the offset is measured from the higher point when off is
            // positive and from the lower point otherwise. Vertical ones always go left of the
            // smaller X by |off|. Example: a=(0,50), b=(400,50), off=-100 gives baseN=-50, so
            // q1=(0,-50) and q2=(400,-50).
            double baseN = vertical ? Math.Min(a.X,b.X) - Math.Abs(off) : (off>0? Math.Max(a.Y,b.Y)+off : Math.Min(a.Y,b.Y)+off);
            Func<double,Pt> at=t=> vertical? new Pt(baseN,t,0): new Pt(t,baseN,0);
            Pt q1=at(p1), q2=at(p2);
            // Flags=1 marks an anonymous block in DXF terms, matching the *D prefix.
            var blk = new Block(){ Name="*D"+(++dimN), Flags=1 };
            int dcol=3; // зелёный цвет размера
            Func<Pt,Pt,LineE> ln = (p,q)=>new LineE{P1=p,P2=q,Layer="0",Color=0};
            // выносные линии (короткие)
            double st = h*0.6*Math.Sign((vertical? q1.X-a.X : q1.Y-a.Y)==0?1:(vertical? q1.X-a.X : q1.Y-a.Y));
            // Each extension line runs from the measured point past the dimension line by 0.6h.
            // Horizontal example: a.Y=50, q1.Y=-50, h=8 gives st=-4.8 and an end at y=-54.8.
            // Vertical example: baseN=-30 and a.X=0 give an end at x=-34.8.
            blk.Entities.Add(ln(a, vertical? new Pt(q1.X - Math.Sign(a.X-q1.X)*h*0.6, a.Y, 0) : new Pt(a.X, q1.Y + st, 0)));
            blk.Entities.Add(ln(b, vertical? new Pt(q2.X - Math.Sign(b.X-q2.X)*h*0.6, b.Y, 0) : new Pt(b.X, q2.Y + st, 0)));
            // размерная линия
            blk.Entities.Add(ln(q1, q2));
            // стрелки закрашенные (solid-треугольники)
            double L = h*1.0;
            // Each arrow tip sits on one end of the dimension line, and the sign makes its base
            // point back toward the other end. If p1 equals p2, the sign is 0 and the base
            // collapses onto the tip.
            foreach (var s in new[]{ new KeyValuePair<Pt,double>(q1, Math.Sign(p2-p1)), new KeyValuePair<Pt,double>(q2, Math.Sign(p1-p2)) }){
                Pt tipPt = s.Key, baseP = tipPt + u*(L*s.Value);
                var sol = new SolidE(){ Layer="0", Color=0 };
                // The fourth corner repeats the third, so the four-point solid draws as a triangle
                // whose base width is L/3.
                sol.P = new[]{ tipPt, baseP + n*(L/6), baseP - n*(L/6), baseP - n*(L/6) };
                blk.Entities.Add(sol);
            }
            // текст по центру
            double meas = Math.Abs(p2-p1);
            Pt mid = (q1+q2)*0.5;
            // The text is the absolute distance with at most two decimals, using the current
            // culture's separator. 400 shows as "400" and 12.345 as "12.35".
            var tx = new TextE(){ Value = meas.ToString("0.##"), Height=h, Layer="0", Color=0, HAlign=1, VAlign=0,
                                  Rotation = vertical?90:0 };
            // For vertical dimensions n is (-1,0), so the text moves left, away from the part,
            // rather than up.
            tx.Align = mid + n*(h*0.4); // чуть смещённый вверх над линией
            tx.Pos = tx.Align;
            blk.Entities.Add(tx);
            d.Blocks[blk.Name] = blk;
            // DIMENSION-объект, ссылающийся на блок размера
            outp.Add(new DimensionE(){ Block=blk.Name, Def=q1, Mid=mid, P13=a, P14=b, Measurement=meas, Layer=layer, Color=dcol });
        }

        /// <summary>
        /// Steps run in order: layers and linetypes, then model entities, dimensions, the roughness
        /// block, the paper layout, and finally Prepare. Only entities passed through add receive
        /// handles. Block contents and paper-layout entities get none here.
        /// </summary>
        public static CadDoc Bracket(){
            dimN=0;
            var d = new CadDoc(){ Version="AC1015" };
            d.Layers["Контур"]   = new Layer{ Name="Контур",   Color=7, LineWeight=50 };
            d.Layers["Оси"]      = new Layer{ Name="Оси",      Color=4, LineType="CENTER" };
            d.Layers["Размеры"]  = new Layer{ Name="Размеры",  Color=6 };
            d.Layers["Штриховка"]= new Layer{ Name="Штриховка",Color=2 };
            d.Layers["Скрытые"]  = new Layer{ Name="Скрытые",  Color=8, LineType="HIDDEN" };
            d.Layers["Текст"]    = new Layer{ Name="Текст",    Color=7 };
            d.LineTypes["CENTER"] = new LineTypeDef{ Name="CENTER", Desc="Center ____ _ ____", Pattern=new double[]{12,-3,2,-3} };
            d.LineTypes["HIDDEN"] = new LineTypeDef{ Name="HIDDEN", Desc="Hidden __ __ __", Pattern=new double[]{6,-3} };

            var b = d.Layouts[0].Entities;
            int h = 1;
            // Handles are sequential hexadecimal numbers, so 1 → "1", 10 → "A", 255 → "FF".
            Func<Entity,Entity> add = e => { e.Handle = (h++).ToString("X"); return e; };

            // 1. Контур плиты основания со скошенными углами (LwPolyline)
            var plate = new LwPolyE{ Closed=true, Layer="Контур" };
            // Forms a 400×200 plate with 50-unit chamfers at all four corners.
            foreach (var v in new[]{ new Pt(0,50,0), new Pt(50,0,0), new Pt(350,0,0), new Pt(400,50,0), new Pt(400,150,0), new Pt(350,200,0), new Pt(50,200,0), new Pt(0,150,0) })
                plate.V.Add(new Vertex{ P=v });
            b.Add(add(plate));

            // 2. Два отверстия с осями + скрытый контур бобышки
            foreach (double cx in new[]{75.0,325.0}) {
                b.Add(add(new CircleE{ C=new Pt(cx,100,0), Rad=25, Layer="Контур" }));
                // скрытый (невидимый) контур бобышки
                b.Add(add(new CircleE{ C=new Pt(cx,100,0), Rad=32, Layer="Скрытые" }));
                b.Add(add(new LineE{ P1=new Pt(cx-40,100,0), P2=new Pt(cx+40,100,0), Layer="Оси" }));
                b.Add(add(new LineE{ P1=new Pt(cx,60,0),   P2=new Pt(cx,140,0),    Layer="Оси" }));
            }
            b.Add(add(new LineE{ P1=new Pt(200,-15,0), P2=new Pt(200,215,0), Layer="Оси" })); // верт. ось симметрии
            b.Add(add(new LineE{ P1=new Pt(-15,100,0), P2=new Pt(415,100,0), Layer="Оси" })); // гориз. ось

            // 3. Овальное отверстие дуговыми сегментами (полилиния с бульджем)
            var oval = new LwPolyE{ Closed=true, Layer="Контур" };
            oval.V.Add(new Vertex{ P=new Pt(170,60,0), Bulge=0 });
            // A bulge of 1 is a half circle, so both 80-unit chords become semicircular ends of
            // radius 40 joining the straight 60-unit sides.
            oval.V.Add(new Vertex{ P=new Pt(230,60,0), Bulge=1 });
            oval.V.Add(new Vertex{ P=new Pt(230,140,0), Bulge=0 });
            oval.V.Add(new Vertex{ P=new Pt(170,140,0), Bulge=1 });
            b.Add(add(oval));

            // 4. Штриховка + контур ребра жёсткости
            var hatch = new HatchE{ Pattern="ANSI31", Layer="Штриховка", Scale=1 };
            // This trapezoid is both the hatch boundary and, below, the outline of the stiffener,
            // so the two always match.
            hatch.Rings.Add(new List<Pt>{ new Pt(160,160,0), new Pt(240,160,0), new Pt(255,185,0), new Pt(145,185,0) });
            // Offset is the step between hatch lines: 4.5 units at right angles to the 45°
            // direction, which works out to about (-3.18, 3.18).
            hatch.Lines.Add(new PatLine{ Angle=45, Base=new Pt(0,0,0), Offset=new Pt(-4.5*Math.Sin(45*Math.PI/180), 4.5*Math.Cos(45*Math.PI/180),0) });
            b.Add(add(hatch));
            var stiff = new LwPolyE{ Closed=true, Layer="Контур" };
            foreach (var v in hatch.Rings[0]) stiff.V.Add(new Vertex{ P=v });
            b.Add(add(stiff));

            // 5. Сплайн — условная линия обрыва
            var spl = new SplineE{ Degree=3, Layer="Контур" };
            spl.Ctrl.AddRange(new[]{ new Pt(270,30,0), new Pt(290,70,0), new Pt(310,10,0), new Pt(340,45,0) });
            // A degree-3 curve with 4 control points needs 4+3+1=8 knots. Repeating 0 and 1 four
            // times gives a single Bézier span that starts and ends on the first and last control
            // points.
            spl.Knots.AddRange(new[]{0.0,0,0,0,1,1,1,1});
            b.Add(add(spl));

            // 6. Эллипс (условное отверстие)
            b.Add(add(new EllipseE{ C=new Pt(110,35,0), Major=new Pt(25,0,0), Ratio=.4, P0=0, P1=Math.PI*2, Layer="Скрытые" }));

            // 7. Размеры (линейные) в слое «Размеры»
            var dimEnts=new List<Entity>();
            LinearDim(d, dimEnts, new Pt(0,50,0), new Pt(400,50,0),  -100, 8, "Размеры", false);
            LinearDim(d, dimEnts, new Pt(50,0,0), new Pt(350,0,0),    -30, 8, "Размеры", false);
            LinearDim(d, dimEnts, new Pt(75,100,0), new Pt(325,100,0),-55, 8, "Размеры", false);
            LinearDim(d, dimEnts, new Pt(0,0,0), new Pt(0,200,0),     30, 8, "Размеры", true);
            foreach (var e in dimEnts) b.Add(add(e));
            b.Add(add(new MTextE{ Value="Ø50", Pos=new Pt(345,135,0), Height=8, Layer="Размеры", Color=6 }));
            // The leader starts at about (342.7,117.7), roughly 25 units from the hole centre
            // (325,100) at 45°, so it touches the Ø50 hole.
            b.Add(add(new LeaderE{ Pts=new List<Pt>{ new Pt(342.7,117.7,0), new Pt(360,132,0) }, Layer="Размеры" }));

            // 8. Блок с атрибутом — условное обозначение шероховатости
            var blk = new Block{ Name="ШЕРОХОВАТОСТЬ" };
            blk.Entities.Add(new LineE{ P1=new Pt(-5,8,0), P2=new Pt(0,0,0) });
            blk.Entities.Add(new LineE{ P1=new Pt(0,0,0), P2=new Pt(10,17,0) });
            blk.Entities.Add(new LineE{ P1=new Pt(10,17,0), P2=new Pt(25,17,0) });
            // The definition's default is "3,2". Each insert below supplies its own value, "Ra
            // 3,2", and its own absolute position: the insertion point plus the same (11,19)
            // offset.
            blk.Entities.Add(new AttDefE{ Tag="RA", Prompt="Ra", Value="3,2", Pos=new Pt(11,19,0), Height=5 });
            d.Blocks[blk.Name]=blk;
            foreach (var pos in new[]{ new Pt(120,205,0), new Pt(300,205,0) }) {
                var ins=new InsertE{ Name=blk.Name, Pos=pos, Layer="Текст" };
                ins.Attribs.Add(new AttribE{ Tag="RA", Value="Ra 3,2", Pos=pos+new Pt(11,19,0), Height=5, Layer="Текст" });
                b.Add(add(ins));
            }

            // 9. Текст и многострочный текст
            b.Add(add(new TextE{ Value="КРОНШТЕЙН  Ст3  ГОСТ 380-2005", Pos=new Pt(0,260,0), Height=12, Layer="Текст" }));
            b.Add(add(new MTextE{ Value="1. Неуказанные предельные отклонения размеров: H14, h14, ±IT14/2.\\P2. Острые кромки притупить.",
                                  Pos=new Pt(0,-130,0), Height=7, BoxWidth=400, Layer="Текст" }));

            // ——— Лист формата A3 с основной надписью и видовым экраном ———
            var ly = new Layout{ Name="Лист1", Paper=true };
            // Returns a closed rectangle with corner (x,y), width w and height hh, drawn with line
            // weight 50.
            Func<double,double,double,double,LwPolyE> brd = (x,y,w,hh) => {
                var p=new LwPolyE{ Closed=true, Layer="Контур", LineWeight=50 };
                foreach (var v in new[]{ new Pt(x,y,0), new Pt(x+w,y,0), new Pt(x+w,y+hh,0), new Pt(x,y+hh,0) }) p.V.Add(new Vertex{ P=v });
                return p;
            };
            ly.Entities.Add(brd(0,0,420,297));           // лист с полями
            ly.Entities.Add(brd(20,5,395,287));          // внутренняя рамка (поле 20 мм слева)
            ly.Entities.Add(brd(230,5,185,55));          // угловой штамп (упрощённо)
            ly.Entities.Add(new TextE{ Value="Кронштейн", Pos=new Pt(250,35,0), Height=8, Layer="Текст" });
            ly.Entities.Add(new TextE{ Value="Масштаб 1:2   Лист 1", Pos=new Pt(250,18,0), Height=5, Layer="Текст" });
            // видовой экран: окно на модели
            ly.Entities.Add(new ViewportE{ Center=new Pt(200,180,0), W=340, H=200, ViewCenter=new Pt(200,80,0), ViewHeight=400, Id=2, Layer="Defpoints" });
            // The viewport is put on this layer, and Plot=false keeps it out of printed output.
            d.Layers["Defpoints"] = new Layer{ Name="Defpoints", Color=7, Plot=false };
            d.Layouts.Add(ly);

            // Prepare is called only after every layer, block and layout has been added.
            d.FileName="Кронштейн.dxf"; d.Prepare(); return d;
        }

        // ——— Эталонная 3-D деталь «Плита с бобышкой и зубчатым венцом» ———
        public static Mesh3D Part(){
            var m=new Mesh3D();
            // Splits quad a-b-c-e into triangles a-b-c and a-c-e. The vertex order sets the
            // winding, and WriteStl takes the facet normal from it.
            Action<Pt,Pt,Pt,Pt> quad=(a,b,c,e)=>{ m.Tri(a,b,c); m.Tri(a,c,e); };
            // The plate is 120×80×12 with its bottom at z=0, so later parts sit on z=12.
            m.Begin("Плита", Color.FromArgb(70,120,210)); Box(m, new Pt(-60,-40,0), new Pt(60,40,12));         // 120×80×12, дно z=0
            // Boss: outer radius 25, hole radius 12, 40 high (z 12..52), 48 segments.
            m.Begin("Бобышка", Color.FromArgb(90,150,220)); Tube(m, new Pt(0,0,12), 25, 12, 40, 48);
            m.Begin("Зубчатый венец", Color.FromArgb(220,160,60));
            { // зубчатый профиль: чередование радиусов впадины и вершины
                // 24 teeth give 96 profile points. Points with i%4 equal to 1 or 2 take radius 40
                // (tips), and the rest take 34 (roots). The ring spans z=12 to z=20.
                int n = 24; double ro=34, ri=40, h=12, I=20;
                var up=new List<Pt>();
                for(int i=0;i<n*4;i++){ double a=i*Math.PI*2/(n*4); double rr=(i%4==1||i%4==2)?ri:ro; up.Add(new Pt(rr*Math.Cos(a),rr*Math.Sin(a),0)); }
                // The ring's inner wall sits at radius 27, just outside the boss's outer radius of
                // 25.
                double ir=27;
                for(int i=0;i<up.Count;i++){ var p1=up[i]; var p2=up[(i+1)%up.Count];
                    // Atan2 recovers each profile point's angle, so the inner-wall point lies on
                    // the same ray.
                    double a1=Math.Atan2(p1.Y,p1.X), a2=Math.Atan2(p2.Y,p2.X);
                    var q1=new Pt(ir*Math.Cos(a1),ir*Math.Sin(a1),0); var q2=new Pt(ir*Math.Cos(a2),ir*Math.Sin(a2),0);
                    // боковая грань от z=h до z=I
                    quad(new Pt(p1.X,p1.Y,h),new Pt(p2.X,p2.Y,h),new Pt(p2.X,p2.Y,I),new Pt(p1.X,p1.Y,I));
                    // внутренняя стенка r=ir от z=h до z=I
                    quad(new Pt(q2.X,q2.Y,h),new Pt(q1.X,q1.Y,h),new Pt(q1.X,q1.Y,I),new Pt(q2.X,q2.Y,I));
                    // верхняя грань z=I
                    quad(new Pt(q1.X,q1.Y,I),new Pt(p1.X,p1.Y,I),new Pt(p2.X,p2.Y,I),new Pt(q2.X,q2.Y,I));
                }
            }
            m.Begin("Втулки", Color.FromArgb(200,70,90));
            // Four bushings stand on the plate top near its corners, each with outer radius 7,
            // hole radius 4, height 6 and 24 segments.
            foreach (var sp in new[]{ new Pt(-45,-28,12), new Pt(45,-28,12), new Pt(-45,28,12), new Pt(45,28,12) })
                Tube(m, sp, 7, 4, 6, 24);
            return m;
        }
        /// <summary>
        /// Corners 0–3 form the bottom and 4–7 the top. Each face's index order winds outward; the
        /// bottom face 0,3,2,1 is clockwise seen from above, giving a -Z normal. Each quad becomes
        /// two triangles.
        /// </summary>
        static void Box(Mesh3D m, Pt a, Pt b){
            var v=new[]{ new Pt(a.X,a.Y,a.Z), new Pt(b.X,a.Y,a.Z), new Pt(b.X,b.Y,a.Z), new Pt(a.X,b.Y,a.Z), new Pt(a.X,a.Y,b.Z), new Pt(b.X,a.Y,b.Z), new Pt(b.X,b.Y,b.Z), new Pt(a.X,b.Y,b.Z) };
            int[][] f={ new[]{0,3,2,1}, new[]{4,5,6,7}, new[]{0,1,5,4}, new[]{1,2,6,5}, new[]{2,3,7,6}, new[]{3,0,4,7} };
            foreach (var q in f){ m.Tri(v[q[0]],v[q[1]],v[q[2]]); m.Tri(v[q[0]],v[q[2]],v[q[3]]); }
        }
        /// <summary>
        /// Each of the n segments adds an outer wall, an inner wall with reversed order so its
        /// normal faces the axis, and the top ring. No bottom faces are added.
        /// </summary>
        static void Tube(Mesh3D m, Pt c, double ro, double ri, double h, int n){
            for(int i=0;i<n;i++){ double a=i*Math.PI*2/n,b=(i+1)*Math.PI*2/n; Func<double,double,double,Pt> p=(r,t,z)=>new Pt(c.X+r*Math.Cos(t),c.Y+r*Math.Sin(t),c.Z+z);
                m.Tri(p(ro,a,0),p(ro,b,0),p(ro,b,h)); m.Tri(p(ro,a,0),p(ro,b,h),p(ro,a,h));
                m.Tri(p(ri,b,0),p(ri,a,0),p(ri,a,h)); m.Tri(p(ri,b,0),p(ri,a,h),p(ri,b,h));
                m.Tri(p(ri,a,h),p(ro,a,h),p(ro,b,h)); m.Tri(p(ri,a,h),p(ro,b,h),p(ri,b,h)); }
        }
        /// <summary>
        /// Binary STL layout: an 80-byte zero header, a uint32 triangle count, then per triangle 12
        /// floats (normal and three vertices) and a 2-byte attribute field, 50 bytes each. The
        /// normal is the cross product of two edges, so it follows the vertex winding.
        /// </summary>
        public static void WriteStl(Mesh3D m, string path){
            using(var bw=new BinaryWriter(File.Create(path))){
                bw.Write(new byte[80]); bw.Write((uint)m.TriCount);
                for(int i=0;i<m.TriCount;i++){ var a=m.Vtx(i,0); var b=m.Vtx(i,1); var c=m.Vtx(i,2);
                    var n=(Pt.Cross(b-a,c-a)).Norm(); foreach(var q in new[]{n,a,b,c}){ bw.Write((float)q.X);bw.Write((float)q.Y);bw.Write((float)q.Z);}
                    bw.Write((ushort)0); }
            }
        }
    }

    // ——— контейнер для нескольких кадров в один .ico ———
    public static class IcoWriter {
        /// <summary>
        /// Each frame is stored as PNG data inside the icon. The header holds reserved 0, type 1
        /// and the frame count, followed by one 16-byte directory entry per frame and then the
        /// data.
        /// </summary>
        public static void Write(string path, params Bitmap[] frames) {
            var bytes = frames.Select(f => { // PNG-кадры (валидны в .ico)
                using (var ms = new MemoryStream()) { f.Save(ms, System.Drawing.Imaging.ImageFormat.Png); return ms.ToArray(); }
            }).ToList();
            using (FileStream fs = File.Create(path)) using (var bw = new BinaryWriter(fs)) {
                bw.Write((short)0); bw.Write((short)1); bw.Write((short)frames.Length);
                // Image data starts after the 6-byte header and every directory entry. With two
                // frames, the first image begins at 6+32=38, and each later offset grows by the
                // previous PNG's length.
                int off = 6 + 16 * frames.Length;
                for (int i = 0; i < frames.Length; i++) {
                    // Sizes of 256 or more are written as 0, since a single byte cannot hold them.
                    bw.Write((byte)(frames[i].Width >= 256 ? 0 : frames[i].Width));
                    bw.Write((byte)(frames[i].Height >= 256 ? 0 : frames[i].Height));
                    bw.Write((byte)0); bw.Write((byte)0); bw.Write((short)1); bw.Write((short)32);
                    bw.Write(bytes[i].Length); bw.Write(off); off += bytes[i].Length;
                }
                foreach (var b in bytes) bw.Write(b);
            }
        }
    }

    // ——— визуальный стиль ———
    public static class Theme {
        /// <summary>
        /// Read-only colours: Accent and AccentDark are blues, and the other four are light greys
        /// for backgrounds, panels, borders and headers.
        /// </summary>
        public static readonly Color Accent     = Color.FromArgb(0, 99, 177);
        public static readonly Color AccentDark = Color.FromArgb(0, 70, 140);
        public static readonly Color RibbonBg   = Color.FromArgb(248, 249, 250);
        public static readonly Color Panel      = Color.FromArgb(240, 242, 245);
        public static readonly Color Border     = Color.FromArgb(205, 210, 216);
        public static readonly Color Header     = Color.FromArgb(226, 232, 238);
    }
}

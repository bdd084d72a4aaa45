/*
 * Draws an equalizer's frequency response on a WinForms Panel and lets the user edit the active
 * band by dragging a marker. ConnectToPanel hooks the panel's paint, mouse and resize events.
 * Every redraw clears a shared static bitmap, then draws the border, the grid, each band curve,
 * the combined curve in blue and the marker, and copies the bitmap to the panel. Mouse down marks
 * which part of the marker is held. Mouse move turns the pointer position into the band's
 * frequency index and gain, or into its quality, then recomputes and redraws. Mouse up releases
 * the marker and raises DataChangeEvent. ConnectToPanel must run before an active band is set or
 * anything is drawn, since those steps read EqPanel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using System.Reflection;

namespace Cinema
{
    public class DrawDin
    {
        /// <summary>
        /// Marker for the active band: a circle at the band's point plus left and right quality
        /// handles, each placed quality pixels to one side. Each part has a small draw rectangle, a
        /// larger touch rectangle for hit tests, and a Hold flag.
        /// </summary>
        public class BandMarker
        {
            /// <summary>
            /// Owner queried for the active band, its type and the shared drawing buffer.
            /// </summary>
            DrawDin _drawDin;

            public bool Visible = false;
            public Rectangle DrawSensor;
            public Rectangle DrawSensorL;
            public Rectangle DrawSensorR;
            public Rectangle TouchSensor;
            public Rectangle TouchSensorL;
            public Rectangle TouchSensorR;
            /// <summary>
            /// Set by the owner's mouse-down handler when the press lands in the matching touch
            /// rectangle; Release clears all three.
            /// </summary>
            public bool Hold = false;
            public bool HoldL = false;
            public bool HoldR = false;
            public bool HalfShelf = true;
            public Color color;
            public Color colorL;
            public Color colorR;
            /// <summary>
            /// Marker center in panel pixels; Update derives centerL and centerR from it and
            /// quality.
            /// </summary>
            Point center = new Point(1, 1);
            Point centerL = new Point(1, 1);
            Point centerR = new Point(1, 1);
            /// <summary>
            /// Half-size in pixels of each drawn circle and triangle; Update sizes every touch area
            /// as a multiple of it.
            /// </summary>
            int range = 5;
            /// <summary>
            /// Pixel limits of the handle offset; QualityX clamps the distance to [QminX, QmaxX]
            /// before turning it into a 0..1 value.
            /// </summary>
            public int QminX = 15;
            public int QmaxX = 135;
            public int Qmax = 12;
            /// <summary>
            /// Current horizontal distance in pixels from the center to each handle.
            /// </summary>
            int quality = 50;

            public BandMarker(DrawDin drawDin)
            {
                this._drawDin = drawDin;
            }

            /// <summary>
            /// Accepts -1 up to BandCount()-1 and ignores anything else; -1 only hides the marker.
            /// GetQuality1FromBand reads the owner's bandN rather than value, so the owner's index
            /// must already be set, as ActiveBandNum does.
            /// </summary>
            public int BandN
            {
                set
                {
                    if (value < -1 || value >= _drawDin.BandCount()) return;
                    if (value == -1) { Visible = false; return; }
                    else { Visible = true; }
                    if (_drawDin.ShelfOn()) {
                        center = _drawDin.GetPointShelf();
                    }
                    else {
                        center = _drawDin.GetPointPeak();
                    }
                    // Here the handle offset is q1*QmaxX + QminX. Qn 0 gives 1*120+15 = 135 and Qn
                    // 23 gives 15.
                    quality = (int)(GetQuality1FromBand() * QmaxX + QminX);
                    Update();
                }//Band Active
            }

            /// <summary>
            /// Maps band index Qn to 1 - Qn/23, so Qn 0 gives 1 and Qn 23 gives 0.
            /// </summary>
            private float GetQuality1FromBand()
            {
                //Преобразует текущую полосу эквалайзера в Q1 показатель
                return 1f - ((float)_drawDin.DrawEQ.BandList[_drawDin.bandN].Qn) / 23.0f;
            }

            public Point Center()
            {
                return center;
            }
            /// <summary>
            /// The sender text is not used; the new center is stored and all rectangles are
            /// rebuilt.
            /// </summary>
            public void Center(Point Pcenter, string sender)
            {
                center = Pcenter;
                Update();
            }

            /// <summary>
            /// With the center at X 200 and the mouse at 275, the offset is 75, the normalized
            /// value is (75-15)/120 = 0.5, and Set1Quality receives 0.5.
            /// </summary>
            public void QualityX(int mouseX)
            {
                quality = Math.Abs(center.X - mouseX);
                if (quality < QminX) quality = QminX;
                if (quality > QmaxX) quality = QmaxX;

                float qual1 = ((float)quality - QminX) / (QmaxX - QminX);
                _drawDin.Set1Quality(qual1);

                Update();
            }
            /// <summary>
            /// Sets only the handle offset, with Qn 0 giving 135 and Qn 23 giving 15. Callers must
            /// then call Update to move the rectangles.
            /// </summary>
            public void SetIndexQuality(int qN)
            {
                float qual1f = 1f - qN / 23f;
                quality = (int)(qual1f * (QmaxX - QminX) + QminX);
            }
            /// <summary>
            /// GetQualityNear's X is used as the band index Qn and mapped the same way as in
            /// SetIndexQuality; Update is left to the caller.
            /// </summary>
            public void SetRealQuality(float qual)
            {
                PointF pf = Equalizer.GetQualityNear(qual,
                    _drawDin.DrawEQ.BandList[_drawDin.bandN].Type,
                    _drawDin.AmpFW );
                float qual1f = 1f - pf.X / 23f;
                quality = (int)(qual1f * (QmaxX - QminX) + QminX);
            }

            /// <summary>
            /// Rebuilds every rectangle from center, quality and Range. With Range 10, center
            /// (200,100) and quality 50, the left handle sits at X 150 and its touch area spans X
            /// 110 to 160. That area reaches 4*Range outward and 1*Range inward, and the right area
            /// mirrors it. The center touch area is 6*Range square.
            /// </summary>
            public void Update()
            {
                centerL = center;
                centerR = center;
                centerL.X = center.X - quality;
                centerR.X = center.X + quality;

                DrawSensor.X = center.X - Range;
                DrawSensor.Y = center.Y - Range;
                DrawSensor.Width = Range * 2;
                DrawSensor.Height = Range * 2;

                TouchSensor.X = center.X - Range * 3;
                TouchSensor.Y = center.Y - Range * 3;
                TouchSensor.Width = Range * 3 * 2;
                TouchSensor.Height = Range * 3 * 2;

                DrawSensorL.X = centerL.X - Range;
                DrawSensorL.Y = centerL.Y - Range;
                DrawSensorL.Width = Range * 2;
                DrawSensorL.Height = Range * 2;

                TouchSensorL.X = centerL.X - Range * 4;
                TouchSensorL.Y = centerL.Y - Range * 2;
                TouchSensorL.Width = Range * 5;
                TouchSensorL.Height = Range * 2 * 2;

                DrawSensorR.X = centerR.X - Range;
                DrawSensorR.Y = centerR.Y - Range;
                DrawSensorR.Width = Range * 2;
                DrawSensorR.Height = Range * 2;

                TouchSensorR.X = centerR.X - Range;
                TouchSensorR.Y = centerR.Y - Range * 2;
                TouchSensorR.Width = Range *5;
                TouchSensorR.Height = Range * 2 * 2;
            }

            /// <summary>
            /// Changing Range rebuilds every rectangle at once.
            /// </summary>
            public int Range
            {
                get { return range; }
                set 
                { 
                    range = value; 
                    Update();
                }
            }

            /// <summary>
            /// Does nothing while hidden or before Update has sized DrawSensor. Draws into the
            /// shared buffer when buffering, otherwise straight onto the control's window. Each
            /// handle is a triangle pointing away from the center, joined to the circle's edge by a
            /// thin line.
            /// </summary>
            public void Draw(Control control)
            {
                if (!Visible) return;
                if (DrawSensor.Width == 0) return;
                Graphics graph;
                if (_drawDin.BufferOn)
                {
                    graph = gbuf;
                }
                else
                {
                    graph = _drawDin.GetGraph(control);
                }
                graph.DrawArc(new Pen(color,2), DrawSensor, 0, 360);

                List<Point> pl = new List<Point>();
                pl.Add(new Point(centerL.X - range, centerL.Y));
                pl.Add(new Point(centerL.X + range, centerL.Y - range));
                pl.Add(new Point(centerL.X + range, centerL.Y + range));
                pl.Add(new Point(centerL.X - range, centerL.Y));
                graph.DrawLines(new Pen(color, 2), pl.ToArray());
                graph.DrawLine(new Pen(color, 1), centerL.X + range, centerL.Y, center.X - range, center.Y);

                pl.Clear();
                pl.Add(new Point(centerR.X + range, centerR.Y));
                pl.Add(new Point(centerR.X - range, centerR.Y - range));
                pl.Add(new Point(centerR.X - range, centerR.Y + range));
                pl.Add(new Point(centerR.X + range, centerR.Y));
                graph.DrawLines(new Pen(color, 2), pl.ToArray());
                graph.DrawLine(new Pen(color, 1), centerR.X - range, centerR.Y, center.X + range, center.Y);
            }

            public void Release()
            {
                Hold = false;
                HoldL = false;
                HoldR = false;
            }

        }//end band tracker / marker


        /// <summary>
        /// Gain drawn at the top edge; the bottom edge is -scale and the middle is 0.
        /// </summary>
        private int scale = 24; //Front
        /// <summary>
        /// True from a press until release or leaving the panel; mouse moves are ignored while
        /// false.
        /// </summary>
        private bool MouseDown=false;
        public Equalizer DrawEQ = new Equalizer(6);
        public BandMarker Marker;
        public TextBox Show;
        private Panel EqPanel;
        public bool Load;
        /// <summary>
        /// Index of the active band, or -1 when none is selected.
        /// </summary>
        private int bandN= -1;    
        /// <summary>
        /// One-shot redraw timer: Tick stops it before redrawing.
        /// </summary>
        Timer Gtimer = new Timer();
        private Point QFpoint = Point.Empty;
        /// <summary>
        /// When true, all drawing goes into buf and is copied to the panel at the end of a redraw.
        /// </summary>
        private bool BufferOn = true;

        /// <summary>
        /// Static, so every DrawDin instance shares one bitmap; Clear replaces it on each buffered
        /// redraw.
        /// </summary>
        private static Image buf;
        private static Graphics gbuf;

        /// <summary>
        /// The timer is configured but left stopped.
        /// </summary>
        public DrawDin()
        {
            DrawEQ.Init();
            DrawEQ.Update();

            Gtimer.Stop();
            Gtimer.Interval = 1;
            Gtimer.Tick += new EventHandler(Tick);            
            
            Marker = new BandMarker(this);
        }

        /// <summary>
        /// Raised with null sender and arguments on every mouse release over the panel, whether or
        /// not anything changed.
        /// </summary>
        public event EventHandler DataChangeEvent;

        private void UpdatedByUser()
        {
            DataChangeEvent?.Invoke(null, null);  
        }

        public int AmpFW
        {
            get { return DrawEQ.AmpFW; }
            set { DrawEQ.AmpFW = value; }
        }

        /// <summary>
        /// Setting the data redraws through ReDrawGraph directly, so the Load flag does not
        /// suppress it.
        /// </summary>
        public byte[] Data
        { // ByT Array of 2 Byte per One Band
            get { return DrawEQ.Data(); }
            set {
                DrawEQ.Data(value);
                ReDrawGraph();
            }
        }
        public byte[] TFGQdata
        { // ByT Array of 2 Byte per One Band
            get { return DrawEQ.Data(); }
            set
            {
                DrawEQ.Data(value);
                ReDrawGraph();
            }
        }

        /// <summary>
        /// Ignored with no active band, and zero is refused because ScaleToY and YtoGain divide by
        /// it. The marker is re-centered because the gain-to-Y mapping depends on the scale.
        /// </summary>
        public int Scale
        {
            get
            {
                return scale;
            }
            set
            {
                if (bandN == -1) return;
                if (value == 0) return;
                scale = value;
                if (ShelfOn()) {
                    Marker.Center(GetPointShelf(), "");
                } else {
                    Marker.Center(GetPointPeak(), "");
                }
                Update();
            }
        }

        /// <summary>
        /// Reports false when no band is active. The setter recomputes the combined response so the
        /// toggled band is added or removed.
        /// </summary>
        public bool BandOn
        {
            get
            {
                return bandN != -1 && DrawEQ.BandList[bandN].On;
            }
            set
            {
                if (bandN == -1) return;
                DrawEQ.BandList[bandN].On = value;
                DrawEQ.Update();
                Update();
            }
        }
        /// <summary>
        /// The getter assumes an active band. The setter only redraws; unlike SetFreq it does not
        /// call CalculateAB_AFC or DrawEQ.Update, and it does not move the marker.
        /// </summary>
        public float BandF
        {
            get
            {
                return DrawEQ.BandList[bandN].Freq();
            }
            set
            {
                if (bandN == -1) return;
                DrawEQ.BandList[bandN].Freq(value);
                Update();
            }
        }
        public int BandFn
        {
            get
            {
                return DrawEQ.BandList[bandN].Fn;
            }
            set
            {
                if (bandN == -1) return;
                DrawEQ.BandList[bandN].Fn = value;
                Update();
            }

        }
        public float BandG
        {
            get
            {
                return DrawEQ.BandList[bandN].G;
            }
            set
            {
                if (bandN == -1) return;
                DrawEQ.BandList[bandN].G = value;
                Update();
            }
        }

        public int BandQn
        {
            get
            {
                return DrawEQ.BandList[bandN].Qn;
            }
            set
            {
                if (bandN == -1) return;
                DrawEQ.BandList[bandN].Qn = value;
                Update();
            }
        }
        public Equalizer.BandTypes BandType
        {
            get {
                if (bandN == -1) return Equalizer.BandTypes.Peak;
                return DrawEQ.BandList[bandN].Type;
            }
            set {
                if (bandN == -1) return;
                DrawEQ.BandList[bandN].Type = value;
                if (ShelfOn()) {
                    Marker.Center(GetPointShelf(), "");
                } else {
                    Marker.Center(GetPointPeak(), "");
                }
                Marker.Update();
                Update(); 
            }
        }
        public int BandCount()
        {
            return DrawEQ.BandList.Count();
        }

        /// <summary>
        /// Snaps the frequency to the nearest point of the band's own response, recomputes that
        /// band and the combined curve, moves the marker, and redraws.
        /// </summary>
        public void SetFreq(float freq)
        {
            if (bandN < 0) return;
            DrawEQ.BandList[bandN].Fn = Equalizer.FnNear(freq, DrawEQ.BandList[bandN].AFC);
            DrawEQ.BandList[bandN].CalculateAB_AFC();
            DrawEQ.Update();
            if (ShelfOn()) {
                Marker.Center(GetPointShelf(), "");
            } else {
                Marker.Center(GetPointPeak(), "");
            }
            Marker.Update();
            Update();
        }
        public void SetGain(float gain)
        {
            if (bandN < 0) return;
            DrawEQ.BandList[bandN].G = gain;
            DrawEQ.BandList[bandN].CalculateAB_AFC();
            DrawEQ.Update();
            if (ShelfOn()) {
                Marker.Center(GetPointShelf(), "");
            } else {
                Marker.Center(GetPointPeak(), "");
            }
            Marker.Update();
            Update();
        }
        /// <summary>
        /// GetQualityNear's X is truncated to the band's Qn index; the marker is given the same
        /// value so the handles match.
        /// </summary>
        public void SetRealQuality(float qual)
        {
            if (bandN < 0) return;
            DrawEQ.BandList[bandN].Qn = (int)Equalizer.GetQualityNear(qual, DrawEQ.BandList[bandN].Type, AmpFW).X;
            DrawEQ.BandList[bandN].CalculateAB_AFC();
            DrawEQ.Update();
            Marker.SetRealQuality(qual);
            Marker.Update();
            Update();
        }
        public void SetQuality(int qN)
        {
            if (bandN < 0) return;
            DrawEQ.BandList[bandN].Qn = qN;
            DrawEQ.BandList[bandN].CalculateAB_AFC();
            DrawEQ.Update();
            Marker.SetIndexQuality(qN);
            Marker.Update();
            Update();
        }
        /// <summary>
        /// Receives the 0..1 handle value from BandMarker.QualityX and converts it to an index via
        /// Q1toQReal. The marker is not moved because the drag already placed the handles. Show
        /// must be assigned before a handle is dragged, since its Text is read here.
        /// </summary>
        public void Set1Quality(float qual)
        {
            if (bandN < 0) return;
            DrawEQ.BandList[bandN].Qn = (int)Equalizer.Q1toQReal(qual, DrawEQ.BandList[bandN].Type, AmpFW).X;
            Show.Text = Show.Text ?? "";
            
            DrawEQ.BandList[bandN].CalculateAB_AFC();
            DrawEQ.Update();
            Update();
        }

        /// <summary>
        /// bandN is stored before Marker.BandN because the marker reads it back.
        /// </summary>
        public int ActiveBandNum
        {
            get {
                return bandN;
            }
            set {
                // Only -1 or an existing band index is accepted, the same rule as the marker.
                if (value >= -1 && value < BandCount())
                {
                    bandN = value;
                    Marker.BandN = bandN;
                    Update();
                }   
            }
        }
        public int Fcount()
        {
            return DrawEQ.BandList[bandN].Fcount;
        }

        /// <summary>
        /// Sets the response point count to the panel width so there is one point per pixel column.
        /// The marker gets Range 10 and red, starting at the active band's peak point or (0,0) if
        /// none is active.
        /// </summary>
        public void ConnectToPanel(Panel panel)
        {
            EqPanel = panel;
            EqPanel.Paint += new PaintEventHandler(control_Paint);
            
            EqPanel.MouseDown += new MouseEventHandler(control_MouseDown);
                    EqPanel.MouseLeave += new EventHandler(control_MouseLeave);
                    EqPanel.MouseMove += new MouseEventHandler(control_MouseMove);
                    EqPanel.MouseUp += new MouseEventHandler(control_MouseUp);
                    EqPanel.Resize += new EventHandler(control_Resize);
            
            DrawEQ.FCount = EqPanel.Width;

            Marker.Center(GetPointPeak(), "Draw ConnectToPanel");//Band Active
            Marker.Range = 10;
            Marker.color = Color.Red;

            Update();
        }

        /// <summary>
        /// X is the response index nearest the band frequency, and Y comes from GainToY. With
        /// height 240, Scale 24 and gain 12, Y is 240*12/48 = 60.
        /// </summary>
        private Point GetPointPeak() {
            Point cp = Point.Empty;//marker center Point
            if (bandN == -1) return cp;
            cp.X = FreqToX(DrawEQ.BandList[bandN].Freq());
            cp.Y = GainToY(DrawEQ.BandList[bandN].G, EqPanel.Height, Scale);
            return cp;
        }
        /// <summary>
        /// Shelf bands are placed halfway between their gain point and the center line. Gain Y 60
        /// on a 240-pixel panel becomes (60+120)/2 = 90; control_MouseMove reverses this by
        /// doubling the scale.
        /// </summary>
        private Point GetPointShelf() {
            Point cp = Point.Empty;//marker center Point
            if (bandN == -1) return cp;
            cp.X = FreqToX(DrawEQ.BandList[bandN].Freq());
            cp.Y = GainToY(DrawEQ.BandList[bandN].G, EqPanel.Height, Scale);
            cp.Y = (cp.Y + EqPanel.Height / 2) / 2;
            return cp;
        }

        /// <summary>
        /// True only for High and Low band types; false with no active band.
        /// </summary>
        public bool ShelfOn()
        {
            if (bandN == -1) return false;
            if (
                DrawEQ.BandList[bandN].Type == Equalizer.BandTypes.High ||
                DrawEQ.BandList[bandN].Type == Equalizer.BandTypes.Low)
                { return true;}
            return false;
        }

        public float GetActiveF()
        {
            return DrawEQ.BandList[bandN].Freq();
        }
        public float GetActiveG()
        {
            return DrawEQ.BandList[bandN].G;
        }

        public float GetActiveQ()
        {
            return Equalizer.QualityNfw(DrawEQ.BandList[bandN].Qn, DrawEQ.BandList[bandN].Type, AmpFW);
        }
       

        /// <summary>
        /// Spreads response point i to x = i*Width/count, so 400 points on a 400-pixel panel give
        /// one per pixel. Y uses this instance's Scale. Nothing is drawn when either size is zero.
        /// </summary>
        public void Grafik(Graphics graph, Size size, PointF[] afc, Color c)
        {
            if ((size.Width == 0) || (size.Height == 0)) return;
            int SizeW = size.Width;
            int SizeH = size.Height;
            int countF = (afc.Count());
            float xr = ((float)SizeW / (float)countF);
            int count = Math.Min(SizeW, countF);
            PointF[] PF = new PointF[afc.Length];
            for (int i = 0; i < count; i++)
            {
                PF[i].X = (int)(i * xr);
                PF[i].Y = GainToY(afc[i].Y, SizeH, Scale);
            }
            graph.DrawCurve(new Pen(c, 2), PF);
        }

        public Graphics GetGraph(Control contr)
        {
            return Graphics.FromHwnd(contr.Handle);
        }

        /// <summary>
        /// Returns early on a zero-sized control, since a Bitmap cannot be made with zero width or
        /// height.
        /// </summary>
        public void Clear(Control contr)
        {
            if ((contr.Width == 0) || (contr.Height == 0)) return;
            if (BufferOn)
            {
                // A fresh bitmap is made on every redraw so it always matches the current panel
                // size. Everything drawn afterwards goes into it until ShowBuffer copies it out.
                // The previous one is released first.
                gbuf?.Dispose();
                buf?.Dispose();
                buf = new Bitmap(contr.Width, contr.Height);//Create new
                gbuf = Graphics.FromImage(buf);
                gbuf.Clear(Color.White);
                return;
            }
            GetGraph(contr).Clear(Color.White);
        }

        public void Border(Control control, Color color, int width)
        {
            if (BufferOn) {
                gbuf.DrawRectangle(new Pen(color, width), 1, 1, control.Width - width - 1, control.Height - width);
                return;
            }
            GetGraph(control).DrawRectangle(new Pen(color, width), 1, 1, control.Width - width - 1, control.Height - width);
        }

        /// <summary>
        /// Builds one polyline so a single DrawLines call draws the whole grid. For each marked
        /// frequency (40 to 100 by 10, 200 to 1000 by 100, 2000 to 10000 by 1000) the path goes
        /// straight up or down the panel, alternating direction so the next line starts on the same
        /// edge. It then steps along alternating side edges one gain unit at a time, crossing the
        /// panel for each unit.
        /// </summary>
        public void Grid(Control control, Color color, int width)
        {
            List<Point> plist = new List<Point>();
            plist.Add(new Point(EqPanel.Width, EqPanel.Height / 2));
            plist.Add(new Point(0, EqPanel.Height / 2));
            plist.Add(new Point(0, 0));
            bool high = true;
            int temp;
            for (int x = 40; x <= 100; x += 10)
            {
                int fn = Equalizer.FnNear(x,DrawEQ.AFC);
                    if (high) temp = 0; else temp = EqPanel.Height;
                plist.Add(new Point(fn, temp));
                high = !high;
                    if (high) temp = 0; else temp = EqPanel.Height;
                plist.Add(new Point(fn, temp));
            }

            for (int x = 200; x <= 1000; x += 100)
            {
                int fn = Equalizer.FnNear(x, DrawEQ.AFC);
                if (high) temp = 0; else temp = EqPanel.Height;
                plist.Add(new Point(fn, temp));
                high = !high;
                if (high) temp = 0; else temp = EqPanel.Height;
                plist.Add(new Point(fn, temp));
            }

            for (int x = 2000; x <= 10000; x += 1000)
            {
                int fn = Equalizer.FnNear(x, DrawEQ.AFC);
                if (high) temp = 0; else temp = EqPanel.Height;
                plist.Add(new Point(fn, temp));
                high = !high;
                if (high) temp = 0; else temp = EqPanel.Height;
                plist.Add(new Point(fn, temp));
            }

            if (high) temp = 0; else temp = EqPanel.Height;
            plist.Add(new Point(EqPanel.Width, temp));

            bool Fhigh = true;

            for (int x = -scale; x < scale; x++)
            {
                if (Fhigh)
                {
                    plist.Add(new Point(EqPanel.Width, ScaleToY(x)));
                    plist.Add(new Point(EqPanel.Width, ScaleToY(x+1)));
                }
                else
                {
                    plist.Add(new Point(0, ScaleToY(x)));
                    plist.Add(new Point(0, ScaleToY(x+1)));
                }
                Fhigh = !Fhigh;
            }

            if (BufferOn)
            {
                gbuf.DrawLines(new Pen(color, width), plist.ToArray());
            }
            else
            {
                GetGraph(control).DrawLines(new Pen(color, width), plist.ToArray());
            }
        }

        /// <summary>
        /// Maps a gain step to Y: -Scale gives 0, 0 gives the middle, +Scale gives the bottom. With
        /// height 240 and Scale 24, step 12 gives 120+60 = 180.
        /// </summary>
        private int ScaleToY(int scale)
        {
            return (int)(EqPanel.Height / 2f + EqPanel.Height / 2f / Scale * scale);
        }

        /// <summary>
        /// Sets the non-public DoubleBuffered property of any Control through reflection.
        /// </summary>
        public void DoubleBuffer(object obj)
        {
            Type t = typeof(Control);
            PropertyInfo pi = t.GetProperty("DoubleBuffered",
                BindingFlags.SetProperty | BindingFlags.Instance | BindingFlags.NonPublic);
            pi.SetValue(obj, true, null);
        }

        /// <summary>
        /// Sets the same property through Type.InvokeMember on Panel.
        /// </summary>
        public void DoubleBuffer2(object obj)
        {
            typeof(Panel).InvokeMember("DoubleBuffered", BindingFlags.SetProperty |
            BindingFlags.Instance | BindingFlags.NonPublic, null, obj, new object[] { true });
        }

        private void control_MouseUp(object sender, MouseEventArgs e)
        {
            Marker.Release();
            MouseDown = false;
            UpdatedByUser();
        }

        /// <summary>
        /// Stops dragging but leaves the Hold flags set until the next mouse up.
        /// </summary>
        private void control_MouseLeave(object sender, EventArgs e)
        {
            MouseDown = false;
        }
        /// <summary>
        /// control_MouseMove runs before the Hold flags are refreshed, so it acts only on flags
        /// already set. A press inside overlapping touch areas sets several flags, and a later move
        /// then applies each of them.
        /// </summary>
        private void control_MouseDown(object sender, MouseEventArgs e)
        {
            MouseDown = true;
            QFpoint = e.Location;
            control_MouseMove(sender, e);

            // A hidden marker (no active band) cannot be grabbed.
            if (!Marker.Visible) return;
            if (Marker.TouchSensor.Contains(e.Location)) Marker.Hold = true;
            if (Marker.TouchSensorL.Contains(e.Location)) Marker.HoldL = true;
            if (Marker.TouchSensorR.Contains(e.Location)) Marker.HoldR = true;
        }


        /// <summary>
        /// Keeps one response point per pixel column and moves the marker to the new position,
        /// without redrawing here.
        /// </summary>
        private void control_Resize(object sender, EventArgs e)
        {
            DrawEQ.FCount = EqPanel.Width;
            if (ShelfOn())
            {
                Marker.Center(GetPointShelf(), "control_Resize");
            }
            else {
                Marker.Center(GetPointPeak(), "control_Resize");
            }
            Marker.Update();
        }

        /// <summary>
        /// The whole view is redrawn from scratch; the paint event's clip area and Graphics are not
        /// used.
        /// </summary>
        private void control_Paint(object sender, PaintEventArgs e)
        {
            Update();
        }

        /// <summary>
        /// While Load is true, redraw requests are dropped.
        /// </summary>
        public void Update()
        {
            if (Load) return;
            ReDrawGraph();
        }

        /// <summary>
        /// Clear must run first because it creates the gbuf that graph, Border, Grid and
        /// Marker.Draw all draw into. ShowBuffer must run last to copy the finished frame to the
        /// panel. The active band is drawn even when switched off.
        /// </summary>
        private void ReDrawGraph()
        {
            Clear(EqPanel);
            Graphics graph = BufferOn ? gbuf : Graphics.FromHwnd(EqPanel.Handle);
            Border(EqPanel, Color.Black, 2);
            Grid(EqPanel, Color.Black, 1);
            for (int x = 0; x < DrawEQ.BandCount; x++)
            {
                if (DrawEQ.BandList[x].On || x == bandN)
                {
                    Color c;
                    if (x == bandN) c = Color.SkyBlue;
                    else c = Color.Gainsboro;
                    Grafik(graph, EqPanel.Size, DrawEQ.BandList[x].AFC, c);
                }
            }
            Grafik(graph, EqPanel.Size, DrawEQ.AFC, Color.Blue);
            Marker.Draw(EqPanel);
            if (BufferOn)
            {
                ShowBuffer();
            }
        }

        private void ShowBuffer()
        {
            using (Graphics graph = GetGraph(EqPanel)) graph.DrawImageUnscaled(buf, 0, 0);
        }

        /// <summary>
        /// Drops moves without a left-button drag, outside the panel, or with nothing held.
        /// Dragging the center sets the band index Fn and gain, and dragging a handle sets quality.
        /// The band and combined response are then recomputed and redrawn.
        /// </summary>
        private void control_MouseMove(object sender, MouseEventArgs e)
        {
            if (!MouseDown) return;
            if (e.Button != MouseButtons.Left) return;
            if (e.X < 0 || e.X >= (EqPanel.Width) || e.Y < 1 || e.Y >= (EqPanel.Height)) return;
            if (!Marker.Hold && !Marker.HoldL && !Marker.HoldR) return;

            if (Marker.Hold)
            {
                int shelfScale = 1;
                if (ShelfOn()) {
                    shelfScale = 2;
                }
                if (bandN < 0 || bandN >= BandCount()) return;
                // Pixel column to band index: a 400-wide panel with 400 points maps X 137 to Fn
                // 137.
                DrawEQ.BandList[bandN].Fn = (int)(e.X / ((float)EqPanel.Width / Fcount()));
                // For shelf bands the scale is doubled, undoing GetPointShelf's halving. On a
                // 240-pixel panel with Scale 24, Y 90 gives 48 - 2*90*48/240 = 12, the gain that
                // GetPointShelf places at Y 90.
                DrawEQ.BandList[bandN].G = YtoGain(e.Y, EqPanel.Height, Scale * shelfScale);
                if (ShelfOn())
                {
                    Marker.Center(GetPointShelf(), "Draw control_MouseMove");
                }
                else
                {
                    Marker.Center(GetPointPeak(), "Draw control_MouseMove");
                }
            }
            if (Marker.HoldL || Marker.HoldR) {
                Marker.QualityX(e.Location.X);
            }
            DrawEQ.BandList[bandN].CalculateAB_AFC();
            DrawEQ.Update();
            Update();
        }

        /// <summary>
        /// Returns the X component of the combined response point at index x, which equals the
        /// pixel column while FCount matches the panel width.
        /// </summary>
        public float XtoFreq(int x)
        {
            return DrawEQ.AFC[x].X;
        }

        /// <summary>
        /// Inverse of GainToY. With height 240 and scale 24, Y 60 gives 24 - 2*60*24/240 = 12; a
        /// zero height or scale gives 0.
        /// </summary>
        public float YtoGain(int Y, int PanelHeight, int scale)
        {
            if (PanelHeight == 0 || scale == 0) return 0;
            return (float)(scale - 2f * Y * scale / PanelHeight);
        }

        public int FreqToX(float freq)
        {
            return Equalizer.FnNear(freq, DrawEQ.AFC);
        }

        /// <summary>
        /// Top edge is +scale, bottom is -scale. With height 240 and scale 24, gain 12 gives
        /// 240*12/48 = 60.
        /// </summary>
        public int GainToY(float G, int PanelHeight, int scale)
        {
            if (scale == 0) return 0;
            return (int)(PanelHeight * (scale - G) / (2f * scale));
        }

        private void Tick(object sender, EventArgs e)
        {
            Gtimer.Stop();
            Update();
        }

        /// <summary>
        /// Builds a thumbnail from separate equalizer data without touching DrawEQ, drawing the
        /// combined response in red onto a new bitmap that is not cleared first.
        /// </summary>
        public Image DrawOneGraph(byte[] data, Size size)
        {
            Equalizer EQw = new Equalizer(6);
            EQw.FCount = size.Width;
            EQw.Data(data);
            EQw.Update();

            Bitmap buf = new Bitmap(size.Width, size.Height);
            Graphics graph = Graphics.FromImage(buf);
            Grafik(graph, size, EQw.AFC, Color.Red);
            return buf;
        }

        /// <summary>
        /// Makes a 200x150 thumbnail from four zero bytes and places it in a new ImageList attached
        /// to a new ListView.
        /// </summary>
        public void Test()
        {
            Point size = new Point(200, 150);

            ImageList il = new ImageList();
            il.Images.Add(DrawOneGraph(new byte[4], new Size(size)));
            ListView lv = new ListView();
            lv.LargeImageList = il;
        }
    }
}

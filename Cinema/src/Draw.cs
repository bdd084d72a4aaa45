/*
 * Keeps a static Equalizer built with 6 and draws it on one connected panel: its response curves,
 * a grid, and a draggable marker for the active band. ConnectToPanel hooks the panel's paint,
 * mouse and resize events. The Band* properties and Set* methods change the band chosen by bandN,
 * then call Update, which raises DataChangedEvent(false) and redraws unless Load is set. Drawing
 * goes into an off-screen bitmap that is copied to the panel last. Dragging the marker centre
 * changes frequency and gain, dragging its side handles changes Q, and mouse-up raises
 * DataChangedEvent(true). Marker placement reads EqPanel, so ConnectToPanel must run before a band
 * is selected.
 */
using SydaLix;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using static Cinema.BandButton;

namespace Cinema
{
	/// <summary>
	/// Pairs the equalizer's byte data with its frequency array, so Draw.EQdataF can save or
	/// restore both together.
	/// </summary>
	public class EQdataF
	{
		public byte[] Data;
		public float[] Fs;

		public EQdataF(byte[] data, float[] freq)
		{
			Data = data;
			Fs = freq;
		}
	}

	public static class Draw
	{
		public delegate void BoolDelegate(bool saveData);

		public static event BoolDelegate DataChangedEvent;

		/// <summary>
		/// Only this path passes true, while Update passes false, so a handler can tell a finished
		/// mouse edit from intermediate redraws.
		/// </summary>
		private static void UpdatedByMouseUp()
		{
			if (DataChangedEvent != null)
				DataChangedEvent(true);
		}

		/// <summary>
		/// Marker for the active band: a circle at its frequency and gain point, plus left and
		/// right arrow handles set quality pixels to either side. Each part has a larger touch
		/// rectangle that control_MouseDown uses for hit testing.
		/// </summary>
		public class BandMarker
		{
			public bool Visible;
			private Point center = new Point(1, 1);
			private Point centerL = new Point(1, 1);
			private Point centerR = new Point(1, 1);
			public bool HalfShelf = true;
			public Rectangle DrawSensor, DrawSensorL, DrawSensorR, TouchSensor, TouchSensorL, TouchSensorR;

			public int BandN
			{
				set
				{
					// -1 hides the marker; a value below -1, or one not below the band count, is
					// ignored and leaves the marker as it was.
					if (value < -1) return;
					if (Cinema.Draw.BandCount() <= value) return;

					if (value == -1)
					{
						Visible = false;
						return;
					}

					Visible = true;

					// GetPointShelf, GetPointPeak and GetQuality1FromBand read Draw.bandN, not
					// value, so ActiveBandNum must assign bandN before it calls this setter.
					if (Cinema.Draw.ShelfOn())
						center = Cinema.Draw.GetPointShelf();
					else
						center = Cinema.Draw.GetPointPeak();

					quality = GetQualityPixels(GetQuality1FromBand());
					Update();
				}
			}

			private int GetQualityPixels(float Kq)
			{
				// Maps 0..1 linearly onto QminX..QmaxX; with the defaults 15 and 135, a value of
				// 0.5 gives 75 pixels.
				return (int)(Kq * (QmaxX - QminX) + QminX);
			}

			/// <summary>
			/// Qn 0 yields 1, which puts the handles QmaxX pixels from the centre; Qn 24 yields 0,
			/// which puts them QminX pixels away.
			/// </summary>
			private float GetQuality1FromBand() //converts band Qn to range 0..1 (0 = max. width Qmin, 1 = narrowest Qmax)
			{
				return 1f - (float)Cinema.Draw.DrawEQ.BandList[Cinema.Draw.bandN].Qn / 24f; //Qn = quantalized quality value 0..24
			}

			public int Range
			{
				set
				{
					range = value;
					Update();
				}
				get
				{
					return range;
				}
			}

			public int QminX = 15;
			public int QmaxX = 135;
			public int Qmax = 12;

			private int quality = 50;
			private int range = 5; //radius of square
			public bool Hold, HoldL, HoldR;
			public Color color, colorL, colorR;

			public BandMarker()
			{
			}

			public Point Center()
			{
				return center;
			}

			public void Center(Point Pcenter, string sender)
			{
				center = Pcenter;
				Update();
			}

			public void QualityX(int mouseX)
			{
				// The handle distance is the pointer's horizontal distance from the centre,
				// clamped to QminX..QmaxX and then scaled to 0..1. For example, centre 300 and
				// mouse 210 give 90, and (90 - 15) / 120 = 0.625.
				quality = Math.Abs(center.X - mouseX);
				if (quality < QminX) quality = QminX;
				if (quality > QmaxX) quality = QmaxX;
				Cinema.Draw.Set1Quality((float)(quality - QminX) / (float)(QmaxX - QminX));
				Update();
			}

			public void SetIndexQuality(int qN)
			{
				// Uses the same mapping as GetQualityPixels(GetQuality1FromBand()), but for a
				// given index. It does not call Update, so the rectangles keep their old values
				// until Update runs.
				float Kq = 1f - (float)qN / 24f;
				quality = (int)(Kq * (QmaxX - QminX) + QminX);
			}

			public void SetRealQuality(float qual)
			{
				// The X of the returned point serves as the Qn index, as in Draw.SetRealQuality.
				// Update is not called here either.
				PointF A = Equalizer.GetQualityNear(qual, Cinema.Draw.DrawEQ.BandList[Cinema.Draw.bandN].Type, Cinema.Draw.AmpFW);
				float Kq = 1f - A.X / 24f;
				quality = GetQualityPixels(Kq);

			}

			public void Update()
			{
				// Recomputes the handle centres and all six rectangles from center, quality and
				// range. It must follow any change to them, because Draw and the hit tests read
				// only these stored values. With Range 10, the centre touch area is 40×40; each
				// side area is 50×40 and reaches 4·Range outward but only Range inward.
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
				TouchSensor.Width = Range * 4;
				TouchSensor.Height = Range * 4;

				DrawSensorL.X = centerL.X - Range;
				DrawSensorL.Y = centerL.Y - Range;
				DrawSensorL.Width = Range * 2;
				DrawSensorL.Height = Range * 2;

				TouchSensorL.X = centerL.X - Range * 4;
				TouchSensorL.Y = centerL.Y - Range * 2;
				TouchSensorL.Width = Range * 5;
				TouchSensorL.Height = Range * 4;

				DrawSensorR.X = centerR.X - Range;
				DrawSensorR.Y = centerR.Y - Range;
				DrawSensorR.Width = Range * 2;
				DrawSensorR.Height = Range * 2;

				TouchSensorR.X = centerR.X - Range;
				TouchSensorR.Y = centerR.Y - Range * 2;
				TouchSensorR.Width = Range * 5;
				TouchSensorR.Height = Range * 4;
			}

			public void Draw(Control control)
			{
				if (Visible == false) return;
				// A zero-width DrawSensor means Update has not yet laid it out, or Range is 0.
				if (DrawSensor.Width == 0) return; //resize check

				Graphics graph;

				// Drawing into gbuf needs Clear to have created the buffer first, as ReDrawGraph
				// does.
				if (Cinema.Draw.BufferOn)
				{
					graph = Cinema.Draw.gbuf;
				}
				else
					graph = Cinema.Draw.GetGraph(control);

				graph.DrawArc(new Pen(color, 2), DrawSensor, 0, 360);

				List<Point> A = new List<Point>();

				// Each handle is a triangle pointing away from the centre, joined to the centre
				// circle by a thin line.
				A.Add(new Point(centerL.X - range, centerL.Y)); //center
				A.Add(new Point(centerL.X + range, centerL.Y - range));
				A.Add(new Point(centerL.X + range, centerL.Y + range));
				A.Add(new Point(centerL.X - range, centerL.Y)); //center
				graph.DrawLines(new Pen(color, 2), A.ToArray());

				graph.DrawLine(new Pen(color, 1), centerL.X + range, centerL.Y, center.X - range, center.Y);//   ---<(,)

				A.Clear();

				A.Add(new Point(centerR.X + range, centerR.Y)); //center
				A.Add(new Point(centerR.X - range, centerR.Y - range));
				A.Add(new Point(centerR.X - range, centerR.Y + range));
				A.Add(new Point(centerR.X + range, centerR.Y)); //center
				graph.DrawLines(new Pen(color, 2), A.ToArray());

				graph.DrawLine(new Pen(color, 1), centerR.X - range, centerR.Y, center.X + range, center.Y);//   ---<(,)
			}

			public void Release()
			{
				Hold = false; HoldL = false; HoldR = false;
			}

		}

		public static BandMarker Marker = new BandMarker();
		public static TextBox Show = null;
		/// <summary>
		/// While Load is true, Update does nothing: no redraw and no DataChangedEvent.
		/// </summary>
		public static bool Load = false;
		/// <summary>
		/// Gain shown at the top edge; -scale lies at the bottom and 0 on the centre line.
		/// </summary>
		private static int scale = 24;
		/// <summary>
		/// -1 means no band is active; most accessors check this and return defaults.
		/// </summary>
		private static int bandN = -1;
		public static Equalizer DrawEQ = new Equalizer(6);
		private static bool MouseDown = false;
		/// <summary>
		/// Works as a one-shot: a resize starts it, and its tick stops it and redraws.
		/// </summary>
		private static Timer Gtimer = new Timer();
		private static Panel EqPanel;
		public static float InputGain;
		private static Point QFpoint = Point.Empty;

		/// <summary>
		/// Enabling the timer starts it, so one tick soon redraws. Before ConnectToPanel, that
		/// redraw stops at Clear, which returns false for a null panel.
		/// </summary>
		static Draw()
		{
			DrawEQ.Init();
			DrawEQ.Update();
			Gtimer.Stop();
			Gtimer.Interval = 1;
			Gtimer.Enabled = true;
			Gtimer.Tick += Tick;
		}

		public static int AmpFW
		{
			set
			{
				DrawEQ.AmpFW = value;
			}
			get
			{
				return DrawEQ.AmpFW;
			}
		}

		public static int Scale
		{
			set
			{
				// Ignored when no band is active. Zero is refused because GainToY would then
				// return 0 for every gain.
				if (bandN == -1) return;
				if (value == 0) return;
				scale = value;

				if (ShelfOn())
					Marker.Center(GetPointShelf(), "");
				else
					Marker.Center(GetPointPeak(), "");

				Update();
			}
			get
			{
				return scale;
			}
		}

		public static bool BandOn
		{
			set
			{
				if (bandN == -1) return;
				DrawEQ.BandList[bandN].On = value;
				DrawEQ.Update();
				Update();
			}
			get
			{
				if (bandN == -1) return false;
				return DrawEQ.BandList[bandN].On;
			}
		}

		public static float[] Fs()
		{
			return DrawEQ.Fs();
		}

		public static void Fs(float[] fs)
		{
			DrawEQ.Fs(fs);
			DrawEQ.Update();
			ReDrawGraph();
		}

		public static float BandF
		{
			set
			{
				if (bandN == -1) return;

				DrawEQ.BandList[bandN].Freq(value);
				Update();
			}
			get
			{
				if (bandN == -1) return 20;
				return DrawEQ.BandList[bandN].Freq();
			}
		}

		/// <summary>
		/// The BandFn, BandG and BandQn setters only store the value and redraw. They call neither
		/// CalculateAB_AFC nor DrawEQ.Update, unlike SetFreq, SetGain and SetRealQuality.
		/// </summary>
		public static int BandFn
		{
			set
			{
				if (bandN == -1) return;
				DrawEQ.BandList[bandN].Fn = value;
				Update();
			}
			get
			{
				if (bandN == -1) return 0;
				return DrawEQ.BandList[bandN].Fn;
			}
		}

		public static float BandG
		{
			set
			{
				if (bandN == -1) return;
				DrawEQ.BandList[bandN].G = value;
				Update();
			}
			get
			{
				if (bandN == -1) return 0;
				return DrawEQ.BandList[bandN].G;
			}
		}

		public static int BandQn
		{
			set
			{
				if (bandN == -1) return;
				DrawEQ.BandList[bandN].Qn = value;
				Update();
			}
			get
			{
				if (bandN == -1) return 0;
				return DrawEQ.BandList[bandN].Qn;
			}
		}

		public static Equalizer.BandTypes BandType
		{
			set
			{
				if (bandN == -1) return;
				// A change of type can switch between peak and shelf placement, so the marker
				// centre is recomputed after DrawEQ.Update.
				DrawEQ.BandList[bandN].Type = value;
				DrawEQ.Update();

				if (ShelfOn())
					Marker.Center(GetPointShelf(), "");
				else
					Marker.Center(GetPointPeak(), "");

				Marker.Update();

				Update();
			}
			get
			{
				if (bandN == -1) return Equalizer.BandTypes.Peak;
				return DrawEQ.BandList[bandN].Type;
			}
		}

		public static byte[] Data()
		{
			return DrawEQ.Data();
		}

		public static void Data(byte[] data)
		{
			DrawEQ.Data(data);
			ReDrawGraph();
		}

		/// <summary>
		/// Reads data and then frequencies; the restoring overload below applies them in the same
		/// order before redrawing.
		/// </summary>
		public static EQdataF EQdataF()
		{
			return new EQdataF(DrawEQ.Data(), DrawEQ.Fs());
		}

		public static void EQdataF(EQdataF dataf)
		{
			DrawEQ.Data(dataf.Data);
			DrawEQ.Fs(dataf.Fs);
			ReDrawGraph();
		}


		public static int BandCount()
		{
			return DrawEQ.BandList.Count();
		}

		public static void SetFreq(float freq)
		{
			if (bandN < 0) return;

			// Stores the index FnNear returns for freq on the band's AFC, not freq itself. It then
			// recalculates the band, then the summed response, then the marker, because the
			// marker's x is looked up in the updated DrawEQ.AFC.
			DrawEQ.BandList[bandN].Fn = Equalizer.FnNear(freq, DrawEQ.BandList[bandN].AFC);
			DrawEQ.BandList[bandN].CalculateAB_AFC();
			DrawEQ.Update();

			if (ShelfOn())
				Marker.Center(GetPointShelf(), "");
			else
				Marker.Center(GetPointPeak(), "");
			Marker.Update();

			Update();
		}

		public static void SetGain(float gain)
		{
			if (bandN < 0) return; //allow ALL EQ = -1
			DrawEQ.BandList[bandN].G = gain;
			DrawEQ.BandList[bandN].CalculateAB_AFC();
			DrawEQ.Update();

			if (ShelfOn())
				Marker.Center(GetPointShelf(), "");
			else
				Marker.Center(GetPointPeak(), "");
			Marker.Update();

			Update();
		}

		public static void SetRealQuality(float qual) //qual value 0..4 from CEQ / ToolWin Q control, default 1
		{
			if (bandN < 0) return;
			DrawEQ.BandList[bandN].Qn = (int)Equalizer.GetQualityNear(qual, DrawEQ.BandList[bandN].Type, AmpFW).X; //index

			Log.Add("SetRealQuality Q=" + qual + " Qn=" + DrawEQ.BandList[bandN].Qn);
			DrawEQ.BandList[bandN].CalculateAB_AFC();
			DrawEQ.Update();
			Marker.SetRealQuality(qual); //set width of the marker band Q
			Marker.Update();
			Update();
		}

		public static void Set1Quality(float qual) //qual range 0..1
		{
			if (bandN < 0) return;
			// Called from BandMarker.QualityX during drags; it leaves the marker alone, since
			// QualityX updates it.
			DrawEQ.BandList[bandN].Qn = (int)Equalizer.Q1toQReal(qual, DrawEQ.BandList[bandN].Type, AmpFW).X;
			// Show is read here, so a TextBox must be assigned to Show before any quality drag.
			Show.Text = Show.Text ?? "";
			DrawEQ.BandList[bandN].CalculateAB_AFC();
			DrawEQ.Update();
			Update();
		}

		public static int ActiveBandNum
		{
			set
			{
				// Accepts -1 (no active band) or an existing band index; values outside are ignored.
				if (-1 <= value && value < BandCount())
				{
					// bandN is set before Marker.BandN because the marker's setter reads it.
					bandN = value;
					Marker.BandN = bandN;
					Update();
				}
			}
			get
			{
				return bandN;
			}
		}

		/// <summary>
		/// Indexes BandList with bandN without a check, so it needs an active band.
		/// </summary>
		public static int Fcount()
		{
			return DrawEQ.BandList[bandN].Fcount;
		}

		public static void ConnectToPanel(Panel panel)
		{
			EqPanel = panel;
			EqPanel.Paint += control_Paint;
			EqPanel.MouseDown += control_MouseDown;
			EqPanel.MouseLeave += control_MouseLeave;
			EqPanel.MouseMove += control_MouseMove;
			EqPanel.MouseUp += control_MouseUp;
			EqPanel.Resize += control_Resize;

			DrawEQ.FCount = EqPanel.Width;
			Marker.Center(GetPointPeak(), "Draw ConnectToPanel");
			Marker.Range = 10;
			Marker.color = Color.Red;
			Update();

		}

		private static Point GetPointPeak()
		{
			Point result = Point.Empty;
			if (bandN == -1) return result;

			result.X = Draw.FreqToX(DrawEQ.BandList[bandN].Freq());
			result.Y = GainToY(DrawEQ.BandList[bandN].G, EqPanel.Height, Scale);

			return result;
		}

		private static Point GetPointShelf()
		{
			Point result = Point.Empty;
			if (bandN == -1) return result;

			result.X = Draw.FreqToX(DrawEQ.BandList[bandN].Freq());
			result.Y = GainToY(DrawEQ.BandList[bandN].G, EqPanel.Height, Scale);

			// Shelf markers sit halfway between the gain point and the centre line. With height
			// 200, scale 24 and gain 12, the peak y is 50 and the shelf y is (50 + 100) / 2 = 75.
			result.Y = (result.Y + EqPanel.Height / 2) / 2;

			return result;
		}

		public static bool ShelfOn()
		{
			if (bandN == -1) return false;
			// Only the High and Low types count as shelves.
			return (DrawEQ.BandList[bandN].Type == Equalizer.BandTypes.High) || (DrawEQ.BandList[bandN].Type == Equalizer.BandTypes.Low);
		}

		/// <summary>
		/// Like Fcount, these getters need an active band, because they index with bandN unchecked.
		/// </summary>
		public static float GetActiveF()
		{
			return DrawEQ.BandList[bandN].Freq();
		}

		public static float GetActiveG()
		{
			return DrawEQ.BandList[bandN].G;
		}

		public static float GetActiveQ()
		{
			return Equalizer.QualityNfw(DrawEQ.BandList[bandN].Qn, DrawEQ.BandList[bandN].Type, AmpFW);
		}

		public static void Grafik(Control contr, PointF[] afc, Color c)
		{
			if (contr.Width == 0 || contr.Height == 0) return;
			// Point i goes to x = i·width/N, truncated, and its y comes from its gain through
			// GainToY; when N equals the width, that is one point per pixel.
			Graphics graph = BufferOn ? gbuf : Draw.GetGraph(contr);

			int panelWidth = contr.Width;
			int panelHeight = contr.Height;
			int N = afc.Count();

			float fK = (float)panelWidth / N; // int N

			int n = Math.Min(panelWidth, N);
			PointF[] A = new PointF[(afc.Length)];
			for (int i = 0; i < n; i++) //GRAPH POINTS
			{
				A[i].X = (int)(i * fK);
				A[i].Y = GainToY(afc[i].Y, panelHeight, Scale);
			}

			graph.DrawCurve(new Pen(c, 2), A);

		}


		public static Graphics GetGraph(Control contr)
		{
			return Graphics.FromHwnd(contr.Handle);
		}

		public static void Clear()
		{
			// Resets every band's gain to 0 and recalculates the response, but does not redraw.
			foreach (var elem in DrawEQ.BandList)
			{
				elem.G = 0;
				elem.CalculateAB_AFC();
			}
			DrawEQ.Update();
		}

		private static Image buf;
		private static Graphics gbuf;
		/// <summary>
		/// When true, all drawing goes to gbuf, and ShowBuffer copies the bitmap to the panel in
		/// one step.
		/// </summary>
		private static bool BufferOn = true;

		public static bool Clear(Control contr)
		{
			// Returning false stops ReDrawGraph, so nothing is drawn while the panel is
			// unconnected or has zero size.
			if (contr == null) return false;
			if (contr.Width == 0 || contr.Height == 0) return false; //not enought window size

			if (BufferOn)
			{
				// A fresh bitmap each redraw keeps the buffer the size of the panel after
				// resizing; the previous one is released first.
				gbuf?.Dispose();
				buf?.Dispose();
				buf = new Bitmap(contr.Width, contr.Height);
				gbuf = Graphics.FromImage(buf);
				gbuf.Clear(Color.White);
			}
			else
				GetGraph(contr).Clear(Color.White);

			return true;
		}

		public static bool Border(Control control, Color color, int width)
		{
			if (BufferOn)
			{
				// Returns false when no buffer exists yet, which also stops ReDrawGraph.
				if (gbuf == null) return false;
				gbuf.DrawRectangle(new Pen(color, width), 1, 1, control.Width - width - 1, control.Height - width);
			}
			else
				GetGraph(control).DrawRectangle(new Pen(color, width), 1, 1, control.Width - width - 1, control.Height - width);

			return true;
		}

		public static void Grid(Control control, Color color, int width)
		{
			List<Point> A = new List<Point>();

			// The whole grid is one polyline. It starts with the centre line, then draws vertical
			// lines at 40..100, 200..1000 and 2000..10000, alternately downward and upward so each
			// joins the next along the top or bottom edge. It ends with horizontal lines
			// zigzagging between the right and left edges.
			A.Add(new Point(EqPanel.Width, EqPanel.Height / 2));
			A.Add(new Point(0, EqPanel.Height / 2));
			A.Add(new Point(0, 0));

			int freq, fn, yo;
			bool toHigh = true;

			for (freq = 40; freq <= 100; freq = freq + 10)
			{
				fn = Equalizer.FnNear(freq, DrawEQ.AFC);

				if (toHigh) yo = 0;
				else        yo = EqPanel.Height;

				A.Add(new Point(fn, yo));
				toHigh = !toHigh;

				if (toHigh) yo = 0;
				else        yo = EqPanel.Height;

				A.Add(new Point(fn, yo));
			}


			for (freq = 200; freq <= 1000; freq = freq + 100)
			{
				fn = Equalizer.FnNear(freq, Draw.DrawEQ.AFC);

				if (toHigh) yo = 0;
				else        yo = EqPanel.Height;

				A.Add(new Point(fn, yo));
				toHigh = !toHigh;

				if (toHigh) yo = 0;
				else        yo = EqPanel.Height;

				A.Add(new Point(fn, yo));
			}

			for (freq = 2000; freq <= 10000; freq = freq + 1000)
			{
				fn = Equalizer.FnNear(freq, Draw.DrawEQ.AFC);

				if (toHigh) yo = 0;
				else        yo = EqPanel.Height;

				A.Add(new Point(fn, yo));
				toHigh = !toHigh;

				if (toHigh) yo = 0;
				else        yo = EqPanel.Height;

				A.Add(new Point(fn, yo));
			}

			if (toHigh) yo = 0;
			else        yo = EqPanel.Height;

			A.Add(new Point(EqPanel.Width, yo));

			bool toRight = true;

			// One horizontal line for each step from -scale to scale; scale 24 gives 48 segments.
			for (int i = -(scale); i < scale; i++)
			{
				if (toRight)
				{
					A.Add(new Point(EqPanel.Width, ScaleToY(i)));
					A.Add(new Point(EqPanel.Width, ScaleToY(i + 1)));
				}
				else
				{
					A.Add(new Point(0, ScaleToY(i)));
					A.Add(new Point(0, ScaleToY(i + 1)));
				}
				toRight = !toRight;
			}

			if (BufferOn)
				gbuf.DrawLines(new Pen(color, width), A.ToArray());
			else
				GetGraph(control).DrawLines(new Pen(color, width), A.ToArray());
		}

		private static int ScaleToY(int scale)
		{
			// Maps a step to y: -Scale is the top, 0 the centre and Scale the bottom. The grid is
			// symmetric, so the sign does not matter there.
			return (int)(EqPanel.Height / 2f + EqPanel.Height / 2f / Scale * scale);
		}

		public static void DoubleBuffer(Object obj)
		{
			// DoubleBuffered is protected on Control, so it is set through reflection;
			// DoubleBuffer2 does the same with InvokeMember on Panel.
			typeof(Control).GetProperty("DoubleBuffered", BindingFlags.SetProperty | BindingFlags.Instance | BindingFlags.NonPublic).SetValue(obj, true, null);
		}

		public static void DoubleBuffer2(Object obj)
		{
			typeof(Panel).InvokeMember("DoubleBuffered", BindingFlags.SetProperty | BindingFlags.Instance | BindingFlags.NonPublic, null, obj, new object[] { true });
		}

		private static void control_MouseUp(Object sender, MouseEventArgs e)
		{
			// Dropping all three holds makes later moves change nothing until a new press grabs
			// the marker.
			Marker.Release();
			MouseDown = false;
			UpdatedByMouseUp(); //updates Form caption from peak to shelf, user finished the job with mouse			
		}

		private static void control_MouseLeave(Object sender, EventArgs e)
		{
			MouseDown = false;
		}

		private static void control_MouseDown(Object sender, MouseEventArgs e)
		{
			MouseDown = true;
			QFpoint = e.Location;
			// This runs before the hold tests below, so a new press changes nothing by itself; the
			// grabbed part follows from the first move.
			control_MouseMove(sender, e);

			// A hidden marker (no active band) cannot be grabbed.
			if (!Marker.Visible) return;

			// The touch areas can overlap, so one press can set several holds, and a move then
			// changes both position and Q.
			if (Marker.TouchSensor.Contains(e.Location))
				Marker.Hold = true;

			if (Marker.TouchSensorL.Contains(e.Location))
				Marker.HoldL = true;

			if (Marker.TouchSensorR.Contains(e.Location))
				Marker.HoldR = true;

		}

		private static void control_Resize(Object sender, EventArgs e)
		{
			// The marker is repositioned at once, but the redraw waits for the timer tick.
			DrawEQ.FCount = EqPanel.Width;

			if (ShelfOn())
				Marker.Center(GetPointShelf(), "control_Resize");
			else
				Marker.Center(GetPointPeak(), "control_Resize");

			Marker.Update();

			Gtimer.Start();
		}

		private static void control_Paint(Object sender, PaintEventArgs e)
		{
			// Paint goes through Update, so every paint also raises DataChangedEvent(false).
			Update();
		}

		public static void Update()
		{
			if (Load) return;

			if (DataChangedEvent != null) // if user is working
				DataChangedEvent(false); // update MainFormCaption but do not save data

			ReDrawGraph();
		}

		/// <summary>
		/// Order matters. Clearing recreates the buffer; then come the border, the grid, other
		/// bands that are On in Gainsboro, the active band in SkyBlue even when Off, the summed
		/// response in blue, and the marker on top. The bitmap reaches the panel last.
		/// </summary>
		private static void ReDrawGraph()
		{
			if (!Clear(EqPanel)) return;
			if (!Border(EqPanel, Color.Black, 2)) return;
			Grid(EqPanel, Color.Black, 1);

			for (int b = 0; b < DrawEQ.BandCount; b++)
				if (DrawEQ.BandList[b].On || b == bandN) //draw non-active bands only if On
				{
					Color C;
					if (b == bandN)
						C = Color.SkyBlue;
					else
						C = Color.Gainsboro;

					Grafik(EqPanel, DrawEQ.BandList[b].AFC, C);
				}

			Grafik(EqPanel, DrawEQ.AFC, Color.Blue);//summarized AFC

			Marker.Draw(EqPanel);

			if (Draw.BufferOn) ShowBuffer();
		}

		private static void ShowBuffer()
		{
			// The temporary Graphics is disposed after the buffer is copied, unscaled, at the
			// panel origin.
			using (Graphics graph = GetGraph(Draw.EqPanel)) graph.DrawImageUnscaled(buf, 0, 0);
		}

		private static void control_MouseMove(Object sender, MouseEventArgs e)
		{
			if (MouseDown == false) return;
			if (e.Button != MouseButtons.Left) return;
			// Only left-button drags inside the panel, with y from 1 up, that hold some part of
			// the marker change the band.
			if (e.X < 0 || EqPanel.Width <= e.X || e.Y < 1 || EqPanel.Height <= e.Y) return;
			if (Marker.Hold == false && Marker.HoldL == false && Marker.HoldR == false) return;

			if (Marker.Hold)
			{
				// For shelves the gain range is doubled, which undoes GetPointShelf's halving
				// toward the centre line. With height 200, scale 24 and y 75: 48 - 2·75·48/200 =
				// 12.
				int ShelfMul = 1;
				if (ShelfOn()) ShelfMul = 2;
				if (bandN < 0) return;
				if (BandCount() <= bandN) return;
				// Fn is x divided by the pixels per response point; width 600 with Fcount 300
				// turns x 150 into Fn 75.
				DrawEQ.BandList[bandN].Fn = (int)(e.X / ((float)EqPanel.Width / (float)Fcount()));
				DrawEQ.BandList[bandN].G = YtoGain(e.Y, EqPanel.Height, Scale * ShelfMul);
				if (ShelfOn())
					Marker.Center(GetPointShelf(), "Draw control_MouseMove");
				else
					Marker.Center(GetPointPeak(), "Draw control_MouseMove");
			}

			if (Marker.HoldL || Marker.HoldR)
			{
				Marker.QualityX(e.Location.X);
			}

			//Update Band and Repaint
			DrawEQ.BandList[bandN].CalculateAB_AFC();
			DrawEQ.Update();
			Update();
		}

		public static float XtoFreq(int x) //0=0,   ClientWidth=20kHz
		{
			// Returns the X of the summed response at index x, so x must lie within AFC's length.
			return DrawEQ.AFC[x].X;
		}

		public static float YtoGain(int Y, int PanelHeight, int scale)
		{
			if (PanelHeight == 0 || scale == 0) return 0;
			// Inverse of GainToY: y 0 gives +scale, the centre gives 0 and the bottom gives
			// -scale. A zero height or scale returns 0.
			return (float)(scale - 2 * Y * (float)scale / PanelHeight);
		}

		public static int FreqToX(float freq)
		{
			return Equalizer.FnNear(freq, DrawEQ.AFC);
		}

		public static int GainToY(float G, int PanelHeight, int scale)
		{
			if (scale == 0) return 0;
			// With height 200 and scale 24, gain 24 maps to 0, gain 0 to 100 and gain -24 to 200;
			// gains beyond ±scale land outside the panel.
			return (int)(PanelHeight * ((float)scale - G) / (2 * scale));
		}

		private static void Tick(Object sender, EventArgs e)
		{
			// Stopping first means each Start yields exactly one redraw.
			Gtimer.Stop();
			Update();
		}

		public static int CalcY(int N, int Y)
		{
			// Row N starts after a 10-pixel margin and N rows of height Y, each followed by a
			// 25-pixel gap; N 2 with Y 40 gives 140.
			return 10 + N * (Y + 25);//space between amp bands
		}


	}
}

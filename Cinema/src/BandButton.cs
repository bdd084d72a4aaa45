/*
 * Turns a panel into a two-state switch that is drawn by hand and changed by vertical mouse drags.
 * A press marks the button active and raises ActivateEvent. A drag of more than 10 pixels up
 * switches it on, and one of more than 10 down switches it off; each raises OnEvent. Setting On or
 * Active repaints at once, through the Graphics the constructor takes from the panel's handle.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using static Cinema.BandButton;

namespace Cinema
{
	public class BandButton
	{
		public Color ActiveOnColor = Color.LimeGreen;
		public Color ActiveOffColor = Color.Silver;
		public Color InactiveOnColor = Color.Green;
		public Color InactiveOffColor = Color.Gray;

		public enum State { ActiveOn, ActiveOff, InactiveOn, InactiveOff }

		private Panel Bpanel;
		public int Id;
		public string Text;
		private Graphics graph;
		private bool active, on;
		private bool MouseDown = false;
		private Point MouseLocation;

		public delegate void EventDelegate(BandButton sender);

		public event EventDelegate OnEvent;
		public event EventDelegate ActivateEvent;

		public BandButton(Panel panel, int id)
		{
			Id = id;
			Bpanel = panel;
			Bpanel.MouseDown += Mouse_Down;
			Bpanel.MouseUp += Mouse_Up;
			Bpanel.MouseMove += Mouse_Move;
			graph = Graphics.FromHwnd(Bpanel.Handle);
		}

		public void Draw()
		{
			Color C = Color.White;

			if (active && on) C = ActiveOnColor;
			if (active && !on) C = ActiveOffColor;

			if (!active && on) C = InactiveOnColor;
			if (!active && !on) C = InactiveOffColor;

			// The fill is the state colour raised by 20 on each channel; the knob below is drawn
			// 50 darker than that fill.
			C = ModiColor(C, 20); //+20 lighter

			graph.Clear(C);
			Point[] P = new Point[5];

			P[0] = new Point(0, 0);
			P[1] = new Point(Bpanel.Width, 0);
			P[2] = new Point(Bpanel.Width, Bpanel.Height);
			P[3] = new Point(0, Bpanel.Height);
			P[4] = new Point(0, 0);

			graph.DrawLines(new Pen(C, 2), P);

			C = ModiColor(C, -50);

			// The knob is a circle Height/2 across, centred horizontally; on puts its top at y 3,
			// off at Height/2 - 3, so a 40-pixel panel places it at y 3 or y 17.
			if (on)
				graph.DrawArc(new Pen(C, 3), Bpanel.Width / 2 - Bpanel.Height / 4,
								 3, Bpanel.Height / 2, Bpanel.Height / 2, 0, 360);
			else
				graph.DrawArc(new Pen(C, 3), Bpanel.Width / 2 - Bpanel.Height / 4,
								 Bpanel.Height / 2 - 3, Bpanel.Height / 2, Bpanel.Height / 2, 0, 360);
		}

		private Color ModiColor(Color color, int inc)
		{
			int R = Functions.Range(color.R + inc, 0, 255);
			int G = Functions.Range(color.G + inc, 0, 255);
			int B = Functions.Range(color.B + inc, 0, 255);
			return Color.FromArgb(R, G, B);
		}

		private void Mouse_Down(object sender, MouseEventArgs e)
		{
			MouseDown = true;
			MouseLocation = e.Location;
			active = true;

			if (ActivateEvent != null) ActivateEvent(this);
		}

		private void Mouse_Up(object sender, MouseEventArgs e)
		{
			MouseDown = false;
		}

		private void Mouse_Move(object sender, MouseEventArgs e)
		{
			if (MouseDown)
			{
				// MouseLocation.Y - e.Y is positive when the pointer moves up; clearing MouseDown
				// after a switch means one press switches at most once.
				if (MouseLocation.Y - e.Y > 10)
				{
					On = true;
					if (OnEvent != null) OnEvent(this);
					MouseDown = false;
				}

				if ((MouseLocation.Y - e.Y) < -10)
				{
					MouseLocation = e.Location;
					On = false;
					if (OnEvent != null) OnEvent(this);
					MouseDown = false;
				}
			}
		}

		public bool On
		{
			get
			{
				return on;
			}
			set
			{
				on = value;
				this.Draw();
			}
		}

		public bool Active
		{
			get
			{
				return active;
			}
			set
			{
				active = value;
				this.Draw();
			}
		}
	}
}

/*
 * Draws a top-down plan of the hall into the off-screen buffer WizGbuf and handles selecting and
 * editing the speakers on it. The plan has the screen arc, a red reference dot, and every speaker
 * group laid out along the front, the side walls and the rear wall. DrawHallPanel also writes each
 * speaker's on-screen square back into its Drawing.Speaker, and the mouse handlers hit-test
 * against those stored squares, so the plan must be drawn before clicks can find speakers.
 * Selection lives in SelectedSpeakersNew and SelectedSpeakersOld. ShowWSpeaker rebuilds the
 * buffer, outlines the selection and copies the result to panelWSpeaker. The apply and add buttons
 * copy the first filtered preset into speakers and recompute their ports.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Cinema
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Draws only into WizGbuf and never to the screen. Each group's pass starts with ResetId,
        /// so the ids handed to DrawSpeaker run 0, 1, 2… and index that group's Speakers list. Loop
        /// counts come from SpeakerCount, so an id never exceeds the list.
        /// </summary>
        private void DrawHallPanel()
        {
            Log.Add("ShowHallPanel");

            var design = Interface.Project.Drawing.GetParameter(Drawing.ParameterNames.AudioSystemDesign).Value;
            // The number of screen groups sets the spacing of the front row: 3 adds a C column, 5
            // adds LC, C and RC columns, and any other value draws only L and R.
            var screenGroups = Interface.Project.Drawing.GetParameter(Drawing.ParameterNames.ScreenGroupsQuantity).ValueInt;
            int margin = 25;
            // leftTop.Y is 37, because 25 * 1.5 = 37.5 is truncated. The side columns measure
            // their vertical offsets from it.
            Point leftTop = new Point(0, (int)(margin * 1.5));
            Size size = new Size(panelWHall.Width, panelWHall.Height - margin);
            // The hall floor is inset by margin on the left and right and stops margin above the
            // bottom. The strips left outside it hold the A/B wall and rear rows.
            Rectangle healpRect = new Rectangle(margin, 0, panelWHall.Width - margin * 2, panelWHall.Height - margin);
            WizGbuf.FillRectangle(new SolidBrush(Interface.Project.Drawing.ColorHallIn), healpRect);

            int screenSide = 2000;
            int screenAngle = 14;
            int center = panelWHall.Width / 2;
            // The bounding square of a 2000 px circle is centred horizontally, with its top
            // touching y = margin.
            Rectangle screenRect = new Rectangle(center - screenSide / 2, margin, screenSide, screenSide);
            // The start angle is -97 and the sweep is 14 degrees, so only a shallow 14° arc at the
            // top of that huge circle is drawn. It reads as a slightly curved screen line.
            WizGbuf.DrawArc(new Pen(Color.White, 3), screenRect, -90 - screenAngle / 2, screenAngle);

            int radius = 6;
            // A 12×12 dot is centred at 50% of the width and 60% of the height.
            Rectangle dotRect = new Rectangle((int)(panelWHall.Width * 0.5f - radius), (int)(panelWHall.Height * 0.6f - radius), radius * 2, radius * 2);
            WizGbuf.FillEllipse(new SolidBrush(Color.Red), dotRect);

            // Front columns sit at equal steps. With a 600 px panel and 3 groups the step is 150,
            // giving L at 150, C at 300 and R at 450. With 5 groups the step is 100 and the
            // columns are 100 to 500.
            int horStep = panelWHall.Width / (screenGroups + 1);
            int horCoord;
            int speakers;

            // ResetId sets Id to -1, so the first NewId returns 0, the first index in the group's
            // speaker list.
            ResetId();
            speakers = SpeakerCount(SpeakerGroupTypes.L);
            horCoord = horStep;
            for (int speaker = 0; speaker < speakers; speaker++)
            {
                // Front speakers stack downward from y = 5 in 12 px steps. The 10 px squares leave
                // a 2 px gap.
                DrawSpeaker(WizGbuf, SpeakerGroupTypes.L, NewId(), new Point(horCoord, speaker * 12 + 5), false);
            }

            if (screenGroups == 3)
            {
                ResetId();
                int speakerc = SpeakerCount(SpeakerGroupTypes.C);
                horCoord = horStep * 2;
                for (int speaker = 0; speaker < speakerc; speaker++)
                {
                    DrawSpeaker(WizGbuf, SpeakerGroupTypes.C, NewId(), new Point(horCoord, speaker * 12 + 5), false);
                }
            }
            if (screenGroups == 5)
            {
                ResetId();
                int speakerlc = SpeakerCount(SpeakerGroupTypes.LC);
                horCoord = horStep * 2;
                for (int speaker = 0; speaker < speakerlc; speaker++)
                {
                    DrawSpeaker(WizGbuf, SpeakerGroupTypes.LC, NewId(), new Point(horCoord, speaker * 12 + 5), false);
                }

                ResetId();
                int speakerc = SpeakerCount(SpeakerGroupTypes.C);
                horCoord = horStep * 3;
                for (int speaker = 0; speaker < speakerc; speaker++)
                {
                    DrawSpeaker(WizGbuf, SpeakerGroupTypes.C, NewId(), new Point(horCoord, speaker * 12 + 5), false);
                }

                ResetId();
                int speakerrc = SpeakerCount(SpeakerGroupTypes.RC);
                horCoord = horStep * 4;
                for (int speaker = 0; speaker < speakerrc; speaker++)
                {
                    DrawSpeaker(WizGbuf, SpeakerGroupTypes.RC, NewId(), new Point(horCoord, speaker * 12 + 5), false);
                }
            }

            ResetId();
            speakers = SpeakerCount(SpeakerGroupTypes.R);
            // R takes the last slot, horStep * screenGroups, the mirror of L at horStep.
            horCoord = horStep * screenGroups;
            for (int speaker = 0; speaker < speakers; speaker++)
            {
                DrawSpeaker(WizGbuf, SpeakerGroupTypes.R, NewId(), new Point(horCoord, speaker * 12 + 5), false);
            }

            ResetId();
            speakers = SpeakerCount(SpeakerGroupTypes.LFE);
            // LFE speakers are stacked 20 px left of the centre line and drawn as outlines (bass =
            // true).
            horCoord = panelWHall.Width / 2 - 20;
            for (int speaker = 0; speaker < speakers; speaker++)
            {
                DrawSpeaker(WizGbuf, SpeakerGroupTypes.LFE, NewId(), new Point(horCoord, speaker * 12 + 5), true);
            }

            int spealer_offset = 0;
            const int speakerOffset = 5;
            int verStep;
            ResetId();
            int speakerLSS = SpeakerCount(SpeakerGroupTypes.LSS);
            // The side wall is split evenly. With size.Height 400 the usable span is 350. For 4
            // speakers the step is 350 / 5 = 70, and they land at y = 37 + 70, +140, +210, +280.
            // With no speakers the loop does not run.
            verStep = (size.Height - margin * 2) / (speakerLSS + 1);
            for (spealer_offset = 0; spealer_offset < speakerLSS; spealer_offset++)
            {
                int spealer_yoffset = leftTop.Y + verStep + verStep * spealer_offset;
                // x = margin + 8 = 33 keeps the squares just inside the left edge of the floor.
                DrawSpeaker(WizGbuf, SpeakerGroupTypes.LSS, NewId(), new Point(margin + 8, spealer_yoffset), false);
            }

            ResetId();
            int speakerRegularLSSA = SpeakerCount(SpeakerGroupTypes.LSSA);
            int speakerRegularLSSB = SpeakerCount(SpeakerGroupTypes.LSSB);
            // The A and B rows share one spacing, so the B speakers continue below the A speakers
            // on the same column.
            verStep = (size.Height - margin * 2) / (speakerRegularLSSA + speakerRegularLSSB + 1);
            for (spealer_offset = 0; spealer_offset < speakerRegularLSSA; spealer_offset++)
            {
                int spealer_yoffset = leftTop.Y + verStep + verStep * spealer_offset;
                // x = 8 puts the A row in the left margin strip, outside the floor.
                DrawSpeaker(WizGbuf, SpeakerGroupTypes.LSSA, NewId(), new Point(8, spealer_yoffset), false);
            }
            // Ids restart for group B while spealer_offset keeps counting. Positions continue down
            // the wall, but the ids index B's own list from 0.
            ResetId();
            for (; spealer_offset < speakerRegularLSSA + speakerRegularLSSB; spealer_offset++)
            {
                int spealer_yoffset = leftTop.Y + verStep + verStep * spealer_offset;
                DrawSpeaker(WizGbuf, SpeakerGroupTypes.LSSB, NewId(), new Point(8, spealer_yoffset), true);
            }

            ResetId();
            int speakerLRS = SpeakerCount(SpeakerGroupTypes.LRS);
            // Rear-left speakers share the left half of the width. With width 600 and 2 speakers
            // the step is (300 - 25) / 3 = 91, so x = 121 and 212.
            horStep = (size.Width / 2 - margin) / (speakerLRS + 1);
            for (spealer_offset = 0; spealer_offset < speakerLRS; spealer_offset++)
            {
                int spealer_xoffset = margin + speakerOffset + horStep + horStep * spealer_offset;
                // y = size.Height - 18 sits just above the bottom edge of the floor.
                DrawSpeaker(WizGbuf, SpeakerGroupTypes.LRS, NewId(), new Point(spealer_xoffset, size.Height - (margin - 7)), false);
            }

            ResetId();
            int speakerRegularLRSA = SpeakerCount(SpeakerGroupTypes.LRSA);
            int speakerRegularLRSB = SpeakerCount(SpeakerGroupTypes.LRSB);
            horStep = (size.Width / 2 - margin) / (speakerRegularLRSA + speakerRegularLRSB + 1);
            for (spealer_offset = 0; spealer_offset < speakerRegularLRSA; spealer_offset++)
            {
                int spealer_xoffset = margin + speakerOffset + horStep + horStep * spealer_offset;
                // y = size.Height + 7 is below the floor, in the bottom margin strip.
                DrawSpeaker(WizGbuf, SpeakerGroupTypes.LRSA, NewId(), new Point(spealer_xoffset, size.Height + margin - (margin - 7)), false);
            }
            ResetId();
            for (; spealer_offset < speakerRegularLRSA + speakerRegularLRSB; spealer_offset++)
            {
                int spealer_xoffset = margin + speakerOffset + horStep + horStep * spealer_offset;
                DrawSpeaker(WizGbuf, SpeakerGroupTypes.LRSB, NewId(), new Point(spealer_xoffset, size.Height + margin - (margin - 7)), true);
            }

            ResetId();
            int speakerRSS = SpeakerCount(SpeakerGroupTypes.RSS);
            verStep = (size.Height - margin * 2) / (speakerRSS + 1);
            for (spealer_offset = 0; spealer_offset < speakerRSS; spealer_offset++)
            {
                int spealer_yoffset = leftTop.Y + verStep + verStep * spealer_offset;
                // x = size.Width - 42. On a 600 px panel the square spans 558–568, inside the
                // floor's right edge at 575.
                DrawSpeaker(WizGbuf, SpeakerGroupTypes.RSS, NewId(), new Point(size.Width - margin - 17, spealer_yoffset), false);
            }

            ResetId();
            int speakerRegularRSSA = SpeakerCount(SpeakerGroupTypes.RSSA);
            int speakerRegularRSSB = SpeakerCount(SpeakerGroupTypes.RSSB);
            verStep = (size.Height - margin * 2) / (speakerRegularRSSA + speakerRegularRSSB + 1);
            for (spealer_offset = 0; spealer_offset < speakerRegularRSSA; spealer_offset++)
            {
                int spealer_yoffset = leftTop.Y + verStep + verStep * spealer_offset;
                // x = size.Width - 17 places the A/B column in the right margin strip.
                DrawSpeaker(WizGbuf, SpeakerGroupTypes.RSSA, NewId(), new Point(size.Width - 17, spealer_yoffset), false);
            }
            ResetId();
            for (; spealer_offset < speakerRegularRSSA + speakerRegularRSSB; spealer_offset++)
            {
                int spealer_yoffset = leftTop.Y + verStep + verStep * spealer_offset;
                DrawSpeaker(WizGbuf, SpeakerGroupTypes.RSSB, NewId(), new Point(size.Width - 17, spealer_yoffset), true);
            }

            ResetId();
            int speakerRRS = SpeakerCount(SpeakerGroupTypes.RRS);
            horStep = (size.Width / 2 - margin) / (speakerRRS + 1);
            for (spealer_offset = 0; spealer_offset < speakerRRS; spealer_offset++)
            {
                // The rear-right row starts at the horizontal centre, so it fills the right half
                // the same way LRS fills the left.
                int spealer_xoffset = size.Width / 2 + horStep + horStep * spealer_offset;
                DrawSpeaker(WizGbuf, SpeakerGroupTypes.RRS, NewId(), new Point(spealer_xoffset, size.Height - (margin - 7)), false);
            }

            ResetId();
            int speakerRegularRRSA = SpeakerCount(SpeakerGroupTypes.RRSA);
            int speakerRegularRRSB = SpeakerCount(SpeakerGroupTypes.RRSB);
            horStep = (size.Width / 2 - margin) / (speakerRegularRRSA + speakerRegularRRSB + 1);
            for (spealer_offset = 0; spealer_offset < speakerRegularRRSA; spealer_offset++)
            {
                int spealer_xoffset = size.Width / 2 + horStep + horStep * spealer_offset;
                DrawSpeaker(WizGbuf, SpeakerGroupTypes.RRSA, NewId(), new Point(spealer_xoffset, size.Height + margin - (margin - 7)), false);
            }
            ResetId();
            for (; spealer_offset < speakerRegularRRSA + speakerRegularRRSB; spealer_offset++)
            {
                int spealer_xoffset = size.Width / 2 + horStep + horStep * spealer_offset;
                DrawSpeaker(WizGbuf, SpeakerGroupTypes.RRSB, NewId(), new Point(spealer_xoffset, size.Height + margin - (margin - 7)), true);
            }
        }

        /// <summary>
        /// Pre-increments the shared Id field, so consecutive calls after ResetId return 0, 1, 2
        /// and so on.
        /// </summary>
        private int NewId()
        {
            Id++;
            return Id;
        }

        private void ResetId()
        {
            Id = -1;
        }

        /// <summary>
        /// A missing group counts as 0, which keeps the loops empty and each spacing divisor at
        /// least 1.
        /// </summary>
        private int SpeakerCount(SpeakerGroupTypes type)
        {
            Drawing.Group group = Interface.Project.Drawing.GetGroup(type);
            if (group == null)
            {
                return 0;
            }
            return group.Speakers.Count;
        }

        /// <summary>
        /// Draws one 10×10 square with its top-left corner at location and records that square on
        /// the speaker, where GetSpeakerByClick and the drag selection later look for it. It
        /// returns without drawing or recording when the group is missing or empty.
        /// </summary>
        private void DrawSpeaker(Graphics graphics, SpeakerGroupTypes type, int id, Point location, bool bass)
        {
            const int speakerDia = 10;
            Size size = new Size(speakerDia, speakerDia);
            Rectangle rectangle = new Rectangle(location, size);
            Drawing.Group group = Interface.Project.Drawing.GetGroup(type);
            if (group == null)
            {
                return;
            }
            if (group.Speakers.Count == 0)
            {
                return;
            }
            group.Speakers[id].Location = location;
            group.Speakers[id].Size = size;
            var color = group.Color;
            // A speaker with no model is shown in red whatever its group colour is.
            if (group.Speakers[id].Model == null || group.Speakers[id].Model == "")
            {
                color = Color.Red;
            }
            // Bass speakers get an outlined frame built by Geometry.RectangleFrame. Every other
            // speaker gets a filled square.
            if (bass)
            {
                graphics.DrawRectangle(new Pen(color, 2), Geometry.RectangleFrame(rectangle, true, 2));
            }
            else
            {
                graphics.FillRectangle(new SolidBrush(color), rectangle);
            }
        }

        /// <summary>
        /// Traces a speaker-cone outline pointing in the given direction: a narrow neck half as
        /// wide as size at location, then a flare out to the full size. For Left at (100,50) with
        /// size 20×20, the points are first (100,45), second (90,45), third (80,40), fourth
        /// (80,60), fifth (90,55) and sixth (100,55). A direction outside the four cases leaves
        /// every point at (0,0).
        /// </summary>
        private void DrawSpeakerDecor(Graphics graphics, Point location, Size size, Direction direction, Color color)
        {
            List<Point> p = new List<Point>();
            Point first, second, third, fourth, fifth, sixth;
            first = second = third = fourth = fifth = sixth = new Point();
            switch (direction)
            {
                case Direction.Left:
                    first = new Point(location.X, location.Y - size.Height / 4);
                    second = new Point(location.X - size.Width / 2, location.Y - size.Height / 4);
                    third = new Point(location.X - size.Width, location.Y - size.Height / 2);
                    fourth = new Point(location.X - size.Width, location.Y + size.Height / 2);
                    fifth = new Point(location.X - size.Width / 2, location.Y + size.Height / 4);
                    sixth = new Point(location.X, location.Y + size.Height / 4);
                    break;

                case Direction.Right:
                    first = new Point(location.X, location.Y - size.Height / 4);
                    second = new Point(location.X + size.Width / 2, location.Y - size.Height / 4);
                    third = new Point(location.X + size.Width, location.Y - size.Height / 2);
                    fourth = new Point(location.X + size.Width, location.Y + size.Height / 2);
                    fifth = new Point(location.X + size.Width / 2, location.Y + size.Height / 4);
                    sixth = new Point(location.X, location.Y + size.Height / 4);
                    break;

                case Direction.Up:
                    first = new Point(location.X - size.Width / 4, location.Y);
                    second = new Point(location.X - size.Width / 4, location.Y - size.Height / 2);
                    third = new Point(location.X - size.Width / 2, location.Y - size.Height);
                    fourth = new Point(location.X + size.Width / 2, location.Y - size.Height);
                    fifth = new Point(location.X + size.Width / 4, location.Y - size.Height / 2);
                    sixth = new Point(location.X + size.Width / 4, location.Y);
                    break;

                case Direction.Down:
                    first = new Point(location.X - size.Width / 4, location.Y);
                    second = new Point(location.X - size.Width / 4, location.Y + size.Height / 2);
                    third = new Point(location.X - size.Width / 2, location.Y + size.Height);
                    fourth = new Point(location.X + size.Width / 2, location.Y + size.Height);
                    fifth = new Point(location.X + size.Width / 4, location.Y + size.Height / 2);
                    sixth = new Point(location.X + size.Width / 4, location.Y);
                    break;
            }
            // The polyline first closes the flare (second, third, fourth, fifth, second) and then
            // walks the neck (first, sixth, fifth), so one DrawLines call draws both shapes.
            p.Add(second);
            p.Add(third);
            p.Add(fourth);
            p.Add(fifth);
            p.Add(second);
            p.Add(first);
            p.Add(sixth);
            p.Add(fifth);

            graphics.DrawLines(new Pen(color), p.ToArray());
        }

        private void panelWHall_Paint(object sender, PaintEventArgs e)
        {
            Log.Add("panelWHall_Paint -> ShowHallPanel");
            // Every repaint of the hall panel goes through ShowHallPanel.
            ShowHallPanel();
        }

        private void button37_Click_1(object sender, EventArgs e)
        {
            // Each handler is called with null sender and null arguments, so all of them must cope
            // with nulls.
            dataGridWHallParams_CellClick(null, null);
            dataGridWHallParams_CellEndEdit(null, null);
            dataGridWHallParams_CellValueChanged(null, null);
            dataGridWHallParams_ColumnWidthChanged(null, null);
            dataGridWHallParams_CurrentCellDirtyStateChanged(null, null);
            dataGridWHallParams_DataError(null, null);

            ParameterChanged(null);
            WShowHallParams();
        }

        private void dataGridWHallParams_CellValueChanged(object sender, DataGridViewCellEventArgs e) { }

        private void WHallParamEndEdit(DataGridViewCellEventArgs e)
        {
            // While dataGridWHallUpdateMode is set, edits are ignored, so the grid can be filled
            // from code without feeding back into the schema.
            if (dataGridWHallUpdateMode)
            {
                return;
            }
            // Header cells report negative indices and carry no parameter.
            if (e.ColumnIndex < 0 || e.RowIndex < 0)
            {
                return;
            }
            // Column 5 of each row holds the Drawing.ParameterNames value that the row edits.
            Drawing.ParameterNames name = (Drawing.ParameterNames)dataGridWHallParams[5, e.RowIndex].Value;
            Drawing.ParameterTypes type = Interface.Project.Drawing.GetParameterType(name);
            // The edit is committed first so that WHallSchemaUpdate reads the new value. After
            // that the grid is rebuilt and the change is reported.
            dataGridWHallParams.EndEdit();
            WHallSchemaUpdate();
            WShowHallParams();
            ParameterChanged(e);
        }

        private void dataGridWHallParams_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            // Committing as soon as the cell is dirty makes combo and check cell changes take
            // effect without leaving the cell.
            if (dataGridWHallParams.IsCurrentCellDirty)
            {
                dataGridWHallParams.CommitEdit(DataGridViewDataErrorContexts.Commit);
                int row = dataGridWHallParams.CurrentCell.RowIndex;
                if ((Drawing.ParameterNames)dataGridWHallParams[5, row].Value == Drawing.ParameterNames.ScreenGroupsQuantity)
                {
                    // Changing the screen group count changes which rows the grid shows, so
                    // WShowHallParams is handed to Delayed.Run with 200 instead of being called
                    // inside the grid's own event.
                    Delayed.Run(new Action(WShowHallParams), 200);
                }
            }
        }

        private void button39_Click(object sender, EventArgs e)
        {
            // Updates the schema and then redraws into the buffer. Nothing here copies the buffer
            // to a control.
            WHallSchemaUpdate();
            DrawHallPanel();
        }

        private void button31_Click(object sender, EventArgs e)
        {
            // The handlers read the pointer's place and button: a left click at the corner.
            var click = new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0);
            // The order matters: MouseDown sets the drag flag that MouseUp then clears, so the
            // sequence ends with no drag in progress.
            panelWSpeaker_MouseMove(null, click);
            panelWSpeaker_MouseDown(null, click);
            panelWSpeaker_MouseUp(null, click);
        }

        private void panelWSpeaker_MouseMove(object sender, MouseEventArgs e)
        {
            bool found = false;
            // The hint label is hidden at the start of every move.
            labelWSHint.Visible = found;
            Point mouse = e.Location;
            foreach (var speaker in Interface.Project.Drawing.AllSpeakers())
            {
                // When several speaker squares overlap the pointer, the last one in AllSpeakers
                // order sets the label texts and position.
                if (Geometry.PointInRect(mouse, new Rectangle(speaker.Location, speaker.Size)))
                {
                    labelWSHint.Text = speaker.GroupType.ToString();
                    label4.Text = speaker.GroupType.ToString();
                    label4.Visible = true;
                    Point p = mouse;
                    // The hint is kept on screen near the edges. At (50,10) it moves to (50,30),
                    // below the pointer. At (150,80) it moves to (130,65), above and to the left.
                    p.Y += p.Y > 20 ? -15 : 20;
                    p.X += p.X > 100 ? -20 : 0;
                    labelWSHint.Location = p;
                    found = true;
                }
                else
                {
                    found = false;
                }
            }
            // Everything below runs only during a drag, which starts on a left-button MouseDown.
            if (!panelWSpeakerMouseDown) { return; }

            var begin = SpeakerSelectionBegin;
            // The rectangle is normalised so a drag in any direction has a positive size. A begin
            // point of (100,80) with the mouse at (60,120) gives location (60,80) and size 40×40.
            var location = new Point(Math.Min(begin.X, mouse.X), Math.Min(begin.Y, mouse.Y));
            var point2 = new Point(Math.Max(begin.X, mouse.X), Math.Max(begin.Y, mouse.Y));
            var size = new Size(point2.X - location.X, point2.Y - location.Y);
            SpeakerSelectionRect = new Rectangle(location, size);

            // The check is for Control alone, so Ctrl+Shift also clears. Without Control, the
            // selection is rebuilt from the rectangle on every move. With Control, speakers are
            // only ever added during the drag.
            if (ModifierKeys != Keys.Control)
            {
                ClearSpeakerSelection();
            }

            foreach (var speaker in Interface.Project.Drawing.AllSpeakers())
            {
                if (Geometry.AnyInRect(new Rectangle(speaker.Location, speaker.Size), SpeakerSelectionRect))
                {
                    // The Contains check keeps any speaker from being added twice.
                    if (!SelectedSpeakersNew.Contains(speaker))
                    {
                        AddSpeakerToSelection(speaker);
                    }
                }
            }

            // The whole plan is redrawn on each drag move so the rectangle and the outlines track
            // the pointer.
            ShowWSpeaker();
        }

        private void panelWSpeaker_MouseDown(object sender, MouseEventArgs e)
        {
            // Only the left button starts a drag, as only the left button ends one.
            if (e.Button == MouseButtons.Left) { panelWSpeakerMouseDown = true; }

            // The press point anchors the drag rectangle, and the rectangle is reset until the
            // pointer moves.
            SpeakerSelectionBegin = e.Location;
            SpeakerSelectionRect = Rectangle.Empty;

            if (ModifierKeys != Keys.Control)
            {
                ClearSpeakerSelection();
            }

            // The hit test uses the squares last recorded by DrawSpeaker, so a speaker that has
            // not been drawn cannot be clicked.
            Drawing.Speaker speaker = GetSpeakerByClick(e.Location);
            if (speaker == null)
            {
                return;
            }
            ActiveSpeaker = speaker;
            if (speaker.Group != null)
            {
                panelWcolor.BackColor = speaker.Group.Color;
            }
            // The parameters are shown through Delayed.Run, and ShowActiveSpeakerParameters reads
            // ActiveSpeaker when it runs instead of capturing this speaker.
            Delayed.Run(new Action(ShowActiveSpeakerParameters), 100);
        }

        /// <summary>
        /// Wraps the display call as a parameterless Action for Delayed.Run, and uses whatever
        /// ActiveSpeaker holds at that moment.
        /// </summary>
        private void ShowActiveSpeakerParameters()
        {
            ShowSpeakerParameters(ActiveSpeaker);
        }
        
        /// <summary>
        /// Turns null Model, Connection and Type into "" on the speaker object itself, then shows
        /// its values. Before each combo's Text is set, any value missing from that combo's items
        /// is added, so the text always matches an item.
        /// </summary>
        private void ShowSpeakerParameters(Drawing.Speaker speaker)
        {
            if (speaker.Model == null)
            {
                speaker.Model = "";
            }
            if (speaker.Connection == null)
            {
                speaker.Connection = "";
            }
            if (speaker.Type == null)
            {
                speaker.Type = "";
            }
            comboBoxWtype.Text = speaker.Type;
            if (!comboBoxWmodel.Items.Contains(speaker.Model))
            {
                comboBoxWmodel.Items.Add(speaker.Model);
            }
            comboBoxWmodel.Text = speaker.Model;
            if (!comboBoxWimp.Items.Contains(speaker.Resist.ToString()))
            {
                comboBoxWimp.Items.Add(speaker.Resist.ToString());
            }
            comboBoxWimp.Text = speaker.Resist.ToString();
            if (!comboBoxWcon.Items.Contains(speaker.Connection))
            {
                comboBoxWcon.Items.Add(speaker.Connection);
            }
            comboBoxWcon.Text = speaker.Connection;
            // The range box is filled only while it is empty, so text already typed there is kept.
            if (textBoxWrange.Text == "")
            {
                textBoxWrange.Text = speaker.Range();
            }
        }

        /// <summary>
        /// Each selection helper also refreshes the apply button, which is enabled only while
        /// something is selected.
        /// </summary>
        private void AddSpeakerToSelection(Drawing.Speaker speaker)
        {
            SelectedSpeakersNew.Add(speaker);
            buttonWspeakerAply.Enabled = SelectedSpeakersNew.Count > 0;
        }

        private void RemoveSpeakerFromSelection(Drawing.Speaker speaker)
        {
            SelectedSpeakersNew.Remove(speaker);
            buttonWspeakerAply.Enabled = SelectedSpeakersNew.Count > 0;
        }
        private void ClearSpeakerSelection()
        {
            SelectedSpeakersNew.Clear();
            buttonWspeakerAply.Enabled = SelectedSpeakersNew.Count > 0;
        }

        private void panelWSpeaker_MouseUp(object sender, MouseEventArgs e)
        {
            // Only the left button ends a drag. Other buttons leave the drag flag as it was.
            if (e.Button != MouseButtons.Left)
            {
                return;
            }
            panelWSpeakerMouseDown = false;
            SpeakerSelectionRect = Rectangle.Empty;
            Drawing.Speaker speaker = GetSpeakerByClick(e.Location);
            if (speaker == null)
            {
                // Releasing over empty space keeps whatever the drag selected and just redraws.
                ShowWSpeaker();
                return;
            }

            Keys keys = ModifierKeys;
            // MouseDown without Control has already cleared the selection, so a plain click leaves
            // only this speaker selected. With Control, clicking a selected speaker removes it and
            // clicking an unselected one adds it.
            if (SelectedSpeakersNew.Contains(speaker))
            {
                if (keys == Keys.Control) // toggle with ctrl
                {
                    RemoveSpeakerFromSelection(speaker);
                }
            }
            else
            {
                AddSpeakerToSelection(speaker);
            }
            ActiveSpeaker = speaker;
            Delayed.Run(new Action(ShowActiveSpeakerParameters), 100);

            SpeakerSelectionRect = Rectangle.Empty;
            ShowWSpeaker();
        }

        /// <summary>
        /// Rebuilds the buffer from scratch, redraws the plan, and frames the old selection in each
        /// speaker's BackColor and the current one in magenta. It then records the current
        /// selection as old for the next call, and finally copies the buffer onto panelWSpeaker.
        /// </summary>
        private void ShowWSpeaker()
        {
            CreateGbuf(panelWSpeaker.BackColor);
            DrawHallPanel();
            foreach (var speaker in SelectedSpeakersOld)
            {
                WizGbuf.DrawRectangle(new Pen(speaker.BackColor, border), Geometry.RectangleFrame(speaker.Location, speaker.Size, false, border));
            }
            foreach (var speaker in SelectedSpeakersNew)
            {
                WizGbuf.DrawRectangle(new Pen(Color.Magenta, border), Geometry.RectangleFrame(speaker.Location, speaker.Size, false, border));
            }
            SelectedSpeakersOld.Clear();
            SelectedSpeakersOld.AddRange(SelectedSpeakersNew);

            // The drag rectangle is filled with a translucent sky blue at alpha 100. When no drag
            // is in progress the rectangle is empty.
            WizGbuf.FillRectangle(new SolidBrush(Color.FromArgb(100, Color.SkyBlue)), SpeakerSelectionRect);
            var wgraph = panelWSpeaker.CreateGraphics();
            ShowGbuf(wgraph);
        }

        /// <summary>
        /// Returns the first speaker whose recorded square contains the point, scanning groups in
        /// GroupList order, or null if none does.
        /// </summary>
        private Drawing.Speaker GetSpeakerByClick(Point click)
        {
            foreach (var group in Interface.Project.Drawing.Data.GroupList)
            {
                foreach (var speaker in group.Speakers)
                {
                    if (Geometry.PointInRect(click, new Rectangle(speaker.Location, speaker.Size)))
                    {
                        return speaker;
                    }
                }
            }
            return null;
        }

        private void button28_Click(object sender, EventArgs e)
        {
            ShowWSpeaker();
        }

        /// <summary>
        /// Apply selected preset to selected speakers.
        /// </summary>
        private void buttonWspeakerAply_Click(object sender, EventArgs e)
        {
            // Each group is collected so its ports are updated once after all its speakers change.
            List<Drawing.Group> update = new List<Drawing.Group>();
            foreach (var speaker in SelectedSpeakersNew)
            {
                // With no matching preset, the loop returns on its first pass, before any speaker
                // is changed.
                if (Presets.Filtered.Count == 0) { return; }
                speaker.Type = Presets.Filtered[0].Type;
                speaker.Model = Presets.Filtered[0].Speaker;
                // An impedance that does not parse as an integer leaves resist at 0.
                int.TryParse(Presets.Filtered[0].Impedance, out int resist);
                speaker.Resist = resist;
                speaker.Connection = Presets.Filtered[0].Connection;
                List<string> match = Presets.ParamFromFilter(Presets.Property.Range);
                speaker.Ranges.Clear();
                speaker.Ranges.AddRange(match.Distinct());
                // For DUAL or BRIDGE connections, matched case-insensitively, the range list is
                // appended a second time when the speaker currently has fewer than two ports. Two
                // ranges become four entries. The port count is read before CalcPorts recomputes
                // it.
                if (speaker.Connection.ToUpper() == "DUAL" || speaker.Connection.ToUpper() == "BRIDGE")
                {
                    if (speaker.Ports.Count < 2)
                    {
                        speaker.Ranges.AddRange(match.Distinct());
                    }
                }
                speaker.CalcPorts();
                update.Add(speaker.Group);
            }

            // Distinct collapses repeated groups, so UpdateGroupPorts runs once per group.
            update = update.Distinct().ToList();
            foreach (var group in update)
            {
                group.UpdateGroupPorts();
            }
            ShowWSpeaker();
        }

        /// <summary>
        /// Sets channel 0 to the DCALL amp model, reloads the type list from that channel and
        /// empties the other combos and the preset filter, so the editor starts from an unfiltered
        /// state.
        /// </summary>
        private void WSpeakerStartEdit()
        {
            Presets.Channels[0].AmpModel = AmpModels.DCALL;
            comboBoxWtype.Items.Clear();
            comboBoxWtype.Items.AddRange(Presets.Channels[0].Type.List);
            comboBoxWmodel.Items.Clear();
            comboBoxWimp.Items.Clear();
            comboBoxWcon.Items.Clear();
            Presets.ClearFilter();
        }

        private void buttonWAddSpeaker_Click(object sender, EventArgs e)
        {
            // With no preset matching the filter, nothing is added.
            if (Presets.Filtered.Count == 0) { return; }
            Drawing.Speaker newspeaker = new Drawing.Speaker();
            newspeaker.Type = Presets.Filtered[0].Type;
            newspeaker.Model = Presets.Filtered[0].Speaker;
            int.TryParse(Presets.Filtered[0].Impedance, out int resist);
            newspeaker.Resist = resist;
            newspeaker.Connection = Presets.Filtered[0].Connection;
            List<string> match = Presets.ParamFromFilter(Presets.Property.Range);
            // Unlike applying a preset, a DUAL or BRIDGE connection here always doubles the range
            // list, with no port count check.
            newspeaker.Ranges.AddRange(match.Distinct());
            if (newspeaker.Connection.ToUpper() == "DUAL" || newspeaker.Connection.ToUpper() == "BRIDGE")
            {
                newspeaker.Ranges.AddRange(match.Distinct());
            }
            // The group is set before CalcPorts, and the speaker is then added to the active group
            // and the grid refreshed.
            newspeaker.Group = Interface.Project.ActiveGroup;
            newspeaker.CalcPorts();
            Interface.Project.ActiveGroup.AddSpeaker(newspeaker);
            SpeakerGridUpdate();
        }

        /* ############################# отладка ############################# */

        private void button38_Click_1(object sender, EventArgs e)
        {
            // Replaces the whole Drawing bound to panelWHall. Speaker squares recorded on the old
            // object are no longer used for hit tests.
            Interface.Project.Drawing = new Drawing(panelWHall);
        }

        private void button41_Click(object sender, EventArgs e)
        {
            WOnLineUpdate();
        }

        /// <summary>
        /// Add string to log.
        /// </summary>
        private void Add(string text)
        {
            // Appends with no separator. Show, below, replaces the text instead.
            textBox3.Text += text;
        }

        private void Show(string text)
        {
            textBox3.Text = text;
        }

        private void button50_Click(object sender, EventArgs e)
        {
            Interface.Project.Drawing.Update();
        }

        private void button51_Click(object sender, EventArgs e)
        {
            Interface.Project.Drawing.SetRackPanel(null);
        }

        private void button52_Click(object sender, EventArgs e)
        {
            TCPnet.ResetAddr(null);
        }

        private void buttonWArrange_Click(object sender, EventArgs e)
        {
            Interface.Project.Drawing.Arrange();
        }

        /// <summary>
        /// Gives every group that holds a selected speaker the colour shown in panelWcolor, once
        /// per group, and skips speakers with no group.
        /// </summary>
        private void button53_Click(object sender, EventArgs e)
        {
            List<Drawing.Group> update = new List<Drawing.Group>();
            foreach (var speaker in SelectedSpeakersNew)
            {
                if (speaker.Group != null)
                {
                    update.Add(speaker.Group);
                }
            }
            update = update.Distinct().ToList();
            foreach (var group in update)
            {
                group.Color = panelWcolor.BackColor;
            }
            ShowWSpeaker();
        }

        private async void button54_Click(object sender, EventArgs e)
        {
            textBox10.Text = "start ";
            // Ten one-second sleeps run one after another on the thread pool. Each await returns
            // to the UI thread, so a "+" is appended after each sleep while the form stays
            // responsive, about ten seconds in all.
            for (int i = 0; i < 10; i++)
            {
                await Task.Run(() => { MyTask(); });
                textBox10.Text += "+";
            }
            textBox10.Text += " done";
        }

        private void MyTask()
        {
            Thread.Sleep(1000);
        }

        private void buttonColor_Click(object sender, EventArgs e)
        {
            // Flips the scheme flag, applies it, recolours every control on the form and saves the
            // configuration.
            Interface.ColorLight = !Interface.ColorLight;
            Interface.ChangeColorScheme(buttonColor);
            SetColors(this);
            AppConfig.Save();
        }

        private void button58_Click(object sender, EventArgs e)
        {
            // test
            IPEndPoint localEndPoint = new IPEndPoint(Dns.GetHostEntry(Dns.GetHostName()).AddressList.First(a => a.AddressFamily == AddressFamily.InterNetwork), 11000);
            // The endpoint uses the first IPv4 address resolved for this host name, and First
            // throws if there is none. A TCP listener and then a UDP client are bound to port
            // 11000, which can coexist because TCP and UDP ports are separate.
            Socket socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            socket.Bind(localEndPoint);
            socket.Listen(0);

            UdpClient udpClient = new UdpClient(localEndPoint.Port);
            // Both are released, so that the port is free for the next test.
            udpClient.Close();
            socket.Close();
        }

        private void button59_Click(object sender, EventArgs e)
        {
            dataGridView1_Click(null, null);
        }

        private void button60_Click(object sender, EventArgs e)
        {
            Firmware.XMEGA.UpdateThreadHandle();
        }

        protected override void Dispose(bool disposing)
        {
            // The components container is disposed only on an explicit Dispose, when disposing is
            // true. The base form is disposed in every case.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}

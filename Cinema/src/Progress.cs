using System;
using System.Collections.Generic;

using System.Windows.Forms;
using System.Threading;
using System.Drawing;

namespace Cinema
{
    /// <summary>
    /// Прогресс бар
    /// </summary>
    public static class Progress
    {
        /// <summary>Parent container</summary>
        private static Control Parent;
        /// <summary>Green panel</summary>
        private static Panel greenPanel;
        /// <summary>Width of progress bar</summary>
        private static int Width100 = 250;
        private static Label caption;
        /// <summary>Left of Form</summary>
        private static int PosLeft = 0;
        /// <summary>Top of Form</summary>
        private static int PosTop = 0;
        /// <summary>Progress code</summary>
        private static HandleDelegate Handler;
        /// <summary>Code to run after completion</summary>
        private static FinalDelegate Finaliser;
        /// <summary>Progress window</summary>
        private static Form ProgressForm;

        /// <summary>Delegate of progress Bar</summary>
        public delegate void StageDelegate(int percent);
        /// <summary>Delegate of intit progress bar</summary>
        public delegate ExitStatus HandleDelegate(StageDelegate progressStage);
        /// <summary>Delegate of close Progress bar</summary>
        public delegate void FinalDelegate(ExitStatus es);

        /// <summary>
        /// Show progress bar
        /// </summary>
        /// <param name="parent">Parent forms of contril</param>
        /// <param name="text">Text of Form</param>
        /// <param name="handler">Code to perform</param>
        /// <param name="finaliser">Called after the work is done</param>
        public static void Show(Control parent, string text, HandleDelegate handler, FinalDelegate finaliser)
        {
            // Finaliser belongs to this job alone: the worker takes it and clears it as it starts.
            Finaliser = finaliser;
            Show(parent, text, handler);
        }



        /// <summary>
        /// Show Progress Bar
        /// </summary>
        /// <param name="parent">Parent forms of contril</param>
        /// <param name="text">Text of Form</param>
        /// <param name="handler">initiator On form is show</param>
        public static void Show(Control parent, string text, HandleDelegate handler)
        {
            // All state lives in static fields, so only one progress window can run at a time. A
            // second Show overwrites the first one's handler and form.
            Handler = handler;
            Parent = parent;

            caption = new Label();
            caption.AutoSize = false;
            caption.TextAlign = ContentAlignment.MiddleCenter;
            caption.Anchor = AnchorStyles.None;
            caption.BackColor = SystemColors.Control;
            caption.Location = new Point(0, 0);
            caption.Size = new Size(Width100, 15);
            caption.Name = "caption";
            caption.Text = text;
            

            greenPanel = new Panel();
            greenPanel.Anchor = AnchorStyles.None;
            greenPanel.BackColor = Color.LimeGreen;
            greenPanel.Location = new Point(5, 20);
            greenPanel.Size = new Size(0, 20);
            greenPanel.Name = "greenPanel";

            ProgressForm = new Form();


            ProgressForm.Size = new Size(Width100 + 25, 70);
            ProgressForm.MinimumSize = new Size(Width100 + 25, 70);
            ProgressForm.MaximumSize = new Size(Width100 + 25, 70);

            ProgressForm.Controls.Add(caption);
            ProgressForm.Controls.Add(greenPanel);
            ProgressForm.ControlBox = false;


            ProgressForm.FormBorderStyle = FormBorderStyle.SizableToolWindow;
            // The position is applied in Shown because the values set before ShowDialog may be
            // changed when the window is shown.
            ProgressForm.Shown += FormResize;




            if (Parent == null)
            {
                Rectangle resolution = Screen.PrimaryScreen.WorkingArea;
                PosLeft = resolution.Width / 2 - ProgressForm.Width / 2;
                PosTop = resolution.Height / 2 - ProgressForm.Height / 2;
            }
            else
            {
                PosLeft = Parent.Left + Parent.Width / 2 - ProgressForm.Width / 2;
                PosTop = Parent.Top + Parent.Height / 2 - ProgressForm.Height / 2;
            }

            

            // The handler runs on a background thread while ShowDialog blocks the calling thread
            // and keeps the form responsive.
            Thread thrProgress = new Thread(Executer) { Name = "Progress" };
            thrProgress.Start();
            // After the app has exited, the dialog is not shown, but the worker thread has already
            // started.
            if (Interface.AppExit)
                return;

            ProgressForm.ShowDialog();
        }

        /// <summary>
        /// Call after Shown form
        /// </summary>
        /// <param name="sender">null</param>
        /// <param name="e">null</param>
        static private void FormResize(object sender, EventArgs e)
        {
            ((Form)sender).Left = PosLeft;
            ((Form)sender).Top = PosTop;
        }


        /// <summary>
        /// Code to perform
        /// </summary>
        static private void Executer()
        {
            FinalDelegate finaliser = Finaliser;
            Finaliser = null;
            ExitStatus es = Handler(Stage);


            // The bar is pushed to full and held for 100 ms so that the finished state can be seen
            // before the window closes.
            Stage(100);
            System.Threading.Thread.Sleep(100);
            // Close is sent to the UI thread; Finaliser then runs on the worker thread, possibly
            // before the form has closed. A short handler can end before ShowDialog has created
            // the form's handle, which BeginInvoke needs; after app exit the form is never shown.
            while (!ProgressForm.IsHandleCreated && !Interface.AppExit)
                System.Threading.Thread.Sleep(10);
            if (ProgressForm.IsHandleCreated)
                ProgressForm.BeginInvoke(new MethodInvoker(() => {
                    ProgressForm.Close();
                }));
            if (finaliser != null)
                finaliser(es);
        }

        /// <summary>
        /// Work Progress
        /// </summary>
        /// <param name="percent"></param>
        public static void Stage(int percent)
        {
            if (Interface.AppExit)
                return;

            // Before the form's handle exists, updates are dropped, so early percentages may never
            // be drawn.
            if (ProgressForm.IsHandleCreated)
            {
                ProgressForm.Invoke(new MethodInvoker(() =>
                {
                    // For example, a percent of 40 gives a width of 250 × 0.4 = 100 pixels.
                    greenPanel.Width = (int)(Width100 * percent / 100f);
                }));
            }
           
        }
        public static void Dispose()
        {
            if (Interface.AppExit)
                return;
            // Show may have had no parent; the progress form then takes the call.
            (Parent ?? ProgressForm).BeginInvoke(new MethodInvoker(() => {
                Parent?.Controls.Remove(caption);
                Parent?.Controls.Remove(greenPanel);
                caption.Dispose();
                greenPanel.Dispose();
                ProgressForm.Close();
            }));
        }

    }

}

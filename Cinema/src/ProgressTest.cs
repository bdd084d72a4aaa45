/*
 * Exercises Progress.Show with a new, unshown Form as parent. Count reports 0 to 99 percent every
 * 20 ms and returns Ok, and Progress then fills the bar to 100.
 */
using System;

using System.Windows.Forms;
using System.Threading;

namespace Cinema
{
  class ProgressTest
  {
      private void button40_Click(object sender, EventArgs e)
        {
            Progress.Show(new System.Windows.Forms.Form(), "Wait", Count);

        }

        ExitStatus Count(Progress.StageDelegate stageDelegate)
        {

            for (int i = 0; i < 100; i++)
            {
                stageDelegate(i);
                Thread.Sleep(20);
            }
            return ExitStatus.Ok;
        }




    }
}

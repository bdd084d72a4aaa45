/*
 * Counts Count calls per second. Start zeroes the count and runs a repeating one-second timer;
 * each tick hands the count to ReachedEvent, if it is set, and then zeroes it again.
 */
using System.Timers;

namespace Cinema
{
    public class Counter
    {
        private int count = 0;
        
        public Counter()
        {

        }

        public void Count()
        {
            count++;
        }

        private Timer timer = new Timer();


        private delegate void ReachedDelegate(int count);

        private event ReachedDelegate ReachedEvent;


        public void Start()
        {
            count = 0;
            timer.AutoReset = true;
            timer.Interval = 1000.0;
            timer.Elapsed += Timer_Elapsed;
            timer.Start();
        }

        /// <summary>
        /// Runs on a thread-pool thread, since the timer has no synchronizing object.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (ReachedEvent != null)
                ReachedEvent(count);
            count = 0;
        }
    }
}

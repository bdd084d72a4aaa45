/*
 * Measures elapsed wall-clock milliseconds since construction or the last Start, using
 * DateTime.Now.
 */
using System;

namespace Cinema
{
    public class Time
    {
        private DateTime t0;

        public Time()
        {
            t0 = DateTime.Now;
        }

        public void Start()
        {
            t0 = DateTime.Now;
        }

        public int Delta()
        {
            return (int)(DateTime.Now - t0).TotalMilliseconds;
        }

    }
}

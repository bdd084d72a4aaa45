/*
 * Keeps the most recent values, ten unless set otherwise, and averages them, returning 0 when
 * empty. Add and Average lock the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cinema
{
    public class DoubleAverage
    {
        private int count = 10;

        private List<double> data = new List<double>();

        public void Add(double n)
        {
            lock (data)
            {
                data.Add(n);
                // Drops the oldest value, at most one per call.
                if (data.Count > count)
                    data.RemoveAt(0);
            }
        }
        public double Average()
        {
            double ret = 0;
            if (data.Count > 0)
            {
                lock (data)
                {
                    ret = data.Average();
                }
            }
            return ret;
        }

        /// <summary>
        /// Reading gives how many values are held; writing sets the window size instead.
        /// </summary>
        public Int32 Count
        {
            get { return data.Count; }
            set { count = value; }
        }

    }
}

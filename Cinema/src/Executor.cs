/*
 * Runs a one- or two-argument delegate on a new named thread and returns that thread. Each thread
 * is registered in Interface.ThreadList and removes itself when its delegate returns, unless
 * Interface.AppExit is set by then.
 */
using System;
using System.Threading;
using System.Windows.Forms;


namespace Cinema
{
    public static class Executor
    {
        /// <summary>
        /// Each thread is handed its own delegate and arguments, so a second Execute before the
        /// first thread starts does not change what the first thread runs.
        /// </summary>
        public static Thread Execute(Object1Delegate procedure, Object param1)
        {
            Thread thread = new Thread(() => Procedure1(procedure, param1));
            // The thread is listed before Start, so a delegate that returns at once cannot remove
            // itself before it has been added.
            Interface.ThreadList.Add(thread);
            thread.Name = "Executor";
            thread.Start();
            return thread;
        }

        private static void Procedure1(Object1Delegate procedure, Object param1)
        {
            // A null delegate is skipped, but the thread still goes through the removal step.
            procedure?.Invoke(param1);
            // Once AppExit is set, the entry stays in ThreadList.
            if (!Interface.AppExit)
            {
                Interface.ThreadList.Remove(Thread.CurrentThread);
            }
        }

        public static Thread Execute(Object2Delegate procedure, Object param1, Object param2)
        {
            Thread thread = new Thread(() => Procedure2(procedure, param1, param2));
            Interface.ThreadList.Add(thread);
            thread.Name = "Executor2";
            thread.Start();
            return thread;
        }

        private static void Procedure2(Object2Delegate procedure, Object param1, Object param2)
        {
            procedure?.Invoke(param1, param2);
            if (!Interface.AppExit)
            {
                Interface.ThreadList.Remove(Thread.CurrentThread);
            }
        }

    }
}

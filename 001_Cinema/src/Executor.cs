using System;
using System.Threading;
using System.Windows.Forms;


namespace Cinema
{
    /// <summary>
    /// Runs one delegate on a new named background thread and keeps the thread in
    /// Interface.ThreadList until it finishes, unless the app is exiting.
    /// </summary>
    public static class Executor
    {
        /// <summary>
        /// Delegate and arguments sit in shared static fields, so a second Execute before the first
        /// thread reads them replaces what the first thread runs.
        /// </summary>
        private static Object1Delegate _procedure1;
        private static Object2Delegate _procedure2;
        private static Object _param1;
        private static Object _param2;

        public static Thread Execute(Object1Delegate procedure, Object param1)
        {
            _procedure1 = procedure;
            _param1 = param1;
            Thread thread = new Thread(Procedure1);
            Interface.ThreadList.Add(thread);
            thread.Name = "Executor";
            thread.Start();
            return thread;
        }

        private static void Procedure1()
        {
            _procedure1?.Invoke(_param1);
            // During app exit the list is left as it is, so only a running application removes
            // finished threads.
            if (!Interface.AppExit)
            {
                Interface.ThreadList.Remove(Thread.CurrentThread);
            }
        }

        public static Thread Execute(Object2Delegate procedure, Object param1, Object param2)
        {
            _procedure2 = procedure;
            _param1 = param1;
            _param2 = param2;
            Thread thread = new Thread(Procedure2);
            Interface.ThreadList.Add(thread);
            thread.Name = "Executor2";
            thread.Start();
            return thread;
        }

        private static void Procedure2()
        {
            _procedure2?.Invoke(_param1, _param2);
            if (!Interface.AppExit)
            {
                Interface.ThreadList.Remove(Thread.CurrentThread);
            }
        }

    }
}

using System.Threading;

namespace Cinema
{
    public static class Transmiter
    {
        static Thread transmit;
        static public void Start()
        {
            transmit = new Thread(Execute);
            transmit.Name = "Transmiter";
            transmit.Start();
        }
        static public void Stop()
        {

        }

        /// <summary>
        /// Messages in the normal queue are sent in order, one per loop pass.
        /// </summary>
        static System.Collections.Generic.List<byte[]> Queue = new System.Collections.Generic.List<byte[]>();
        static System.Collections.Generic.List<byte[]> QueueFast = new System.Collections.Generic.List<byte[]>();

        static public void Send(byte[] data)
        {
            lock (Transmiter.Queue)
            {
                Queue.Add(data);
            }
        }

        static public void SendFast(byte[] data)
        {
            lock (Transmiter.QueueFast)
            {
                // The priority slot keeps only the newest message. An unsent older one is dropped.
                QueueFast.Clear();
                QueueFast.Add(data);
            }
        }

        static void Execute()
        {
            // The loop ends only when Interface.AppExit is set. Stop does nothing.
            while (!Interface.AppExit)
            {
                // The priority message goes before the next normal one on each pass. Count and the
                // read happen outside the lock, and only the removal is locked.
                if (QueueFast.Count > 0)
                {
                    TCPnet.Send(QueueFast[0]);
                    lock (QueueFast) QueueFast.RemoveAt(0);
                    TCPnet.WaitData(1);
                }
                if (Queue.Count > 0)
                {
                    TCPnet.Send(Queue[0]);
                    lock (Queue) Queue.RemoveAt(0);
                    TCPnet.WaitData(1);
                }
                Thread.Sleep(1);
            }
        }
    }
}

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
                // The priority message goes before the next normal one on each pass. The read and
                // the removal are locked, and only the message sent is removed, so a newer one put
                // in the slot while sending stays for the next pass.
                if (QueueFast.Count > 0)
                {
                    byte[] fast;
                    lock (QueueFast) fast = QueueFast[0];
                    TCPnet.Send(fast);
                    lock (QueueFast) QueueFast.Remove(fast);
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

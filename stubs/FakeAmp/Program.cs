// FakeAmp: a stand-in for the amplifiers' Ethernet module (UDP port 1500) and the amplifiers on
// its MAG-NET bus (TCP), for tests and trials of the Cinema program. It is not the real device:
// it keeps each device's memory and answers every request from that memory, as far as the
// program's code (Cinema/src, see protocol.md) shows the device's behaviour.
using System;
using System.Threading;

namespace FakeAmp
{
    public static class Program
    {
        /// <summary>Parses the options, starts the module and runs until the process is killed.</summary>
        public static int Main(string[] args)
        {
            Options o;
            try
            {
                o = Options.Parse(args);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("FakeAmp: " + e.Message);
                Console.Error.WriteLine(Options.Usage);
                return 2;
            }
            var m = new Module(o);
            try
            {
                m.Start();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("FakeAmp: cannot listen: " + e.Message);
                return 1;
            }
            Console.WriteLine("FakeAmp listening " + m.Endpoints + " (" + o + ")");
            Console.Out.Flush();
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}

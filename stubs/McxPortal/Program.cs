// Stand-in for the MCX exchange's download portal: serves a folder tree on 127.0.0.1.
using System;
using System.Threading;

namespace McxPortal
{
    static class Program
    {
        static void Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.WriteLine("usage: McxPortal.exe PORT ROOT USER PASSWORD");
                return;
            }
            new PortalServer(int.Parse(args[0]), args[1], args[2], args[3]).Start();
            Console.WriteLine("Serving " + args[1] + " on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

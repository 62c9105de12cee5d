// Stand-in for the display controller, not the device itself: see DeviceStandIn.cs.
using System;
using System.Threading;

namespace DeviceCommunicationLibrary
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: DeviceStandIn <port> [gif names...]");
                return 1;
            }

            string[] gifNames = new string[args.Length - 1];
            Array.Copy(args, 1, gifNames, 0, gifNames.Length);

            using (new DeviceStandIn(args[0], gifNames))
            {
                Console.WriteLine($"设备替身运行于 {args[0]}，按回车或 Ctrl-C 结束");

                // Enter ends it; with no terminal on stdin only Ctrl-C does.
                var exit = new ManualResetEventSlim();
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; exit.Set(); };
                new Thread(() => { if (Console.ReadLine() != null) exit.Set(); }) { IsBackground = true }.Start();
                exit.Wait();
            }
            return 0;
        }
    }
}

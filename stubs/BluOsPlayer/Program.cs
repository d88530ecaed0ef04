// Stand-in of the networked music player device, as a console program:
// BluOsPlayer <port> ["Title|Artist|Album" ...]. It prints every request it gets.
using System;
using System.Linq;
using System.Threading;

namespace BluOsPlayerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using var device = new PlayerDevice(int.Parse(args[0]), args.Skip(1), Console.Out);
            device.Start();
            Console.WriteLine($"Player stand-in listening on http://127.0.0.1:{device.Port}/ (Ctrl+C ends it)");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

/*
 * Runs a PlayerDevice on a free loopback port and a NodeHost whose node targets it, records each
 * request the device receives, and polls until a condition holds. Tests pass extra parameters to
 * the constructor, call Started, then read Requests; Dispose stops the host before the device.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BluOsPlayerStandIn;
using Example;
using Xunit;

namespace BlueSound.Tests
{
    /// <summary>
    /// The player stand-in on a free port of 127.0.0.1 and a node driven by the example's host,
    /// pointed at it through its IPAddress and Port parameters.
    /// </summary>
    public sealed class Rig : IDisposable
    {
        private readonly StringWriter requests = new StringWriter();

        public Rig(params string[] parameters)
        {
            // Binding port 0 lets the OS choose a free port; the probe is stopped at once so
            // PlayerDevice can bind that same number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Two tracks, each given as three pipe-separated fields; the device writes its request
            // lines into requests.
            Device = new PlayerDevice(port, new[] { "Song A|Artist A|Album A", "Song B|Artist B|Album B" }, requests);
            Device.Start();
            Host = new NodeHost(TextWriter.Null);
            Host.Set("IPAddress=127.0.0.1");
            Host.Set("Port=" + port);
            // Caller parameters are applied after the address and port.
            foreach (string parameter in parameters)
                Host.Set(parameter);
        }

        public PlayerDevice Device { get; }
        public NodeHost Host { get; }
        public fenrania.logic.BlueOS.BlueSound Node => Host.Node;

        public string[] Requests
        {
            // Locks the same writer object, splits on newline, drops empty entries and trims,
            // which also strips a trailing carriage return.
            get { lock (requests) return requests.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).ToArray(); }
        }

        public Rig Started()
        {
            Node.Startup();
            // Startup does not wait; this blocks until Info reads initialized and Connected is
            // true.
            Eventually(() => Node.Info.Value == "initialized" && Node.Connected.Value);
            return this;
        }

        public static void Eventually(Func<bool> condition, int milliseconds = 10000)
        {
            var watch = Stopwatch.StartNew();
            // Polls every 50 ms; the assertion fails the test once the limit (10 s by default) is
            // reached while the condition is still false.
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < milliseconds, "condition not met in time");
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            Host.Dispose();
            Device.Dispose();
        }
    }
}

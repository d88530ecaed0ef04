/*
 * Drives the node's volume inputs through the Rig in each volume mode and checks both the Volume
 * output and the /Volume requests the device logs. Absolute values must collapse into one
 * truncated request, and a single up/down input must step by two. Two inputs, and dimming without
 * repetition, must ramp until released, while dimming with repetition sends one dB step per
 * telegram.
 */
using System.Linq;
using System.Threading;
using Xunit;
using static BlueSound.Tests.Rig;

namespace BlueSound.Tests
{
    public class VolumeTests
    {
        private static int Sent(Rig rig, string kind)
        {
            // Counts logged requests whose query begins with the given key, such as level or db.
            return rig.Requests.Count(r => r.StartsWith("GET /Volume?" + kind));
        }

        /// <summary>
        /// A ramp is running while volume requests keep coming, and stopped when none come for
        /// longer than two ticks.
        /// </summary>
        private static void AssertRampStops(Rig rig)
        {
            // The first wait lets any request already in flight be logged; a count that still
            // changes over the next 1.2 s means the ramp is running.
            Thread.Sleep(100);
            int sent = Sent(rig, "level");
            Thread.Sleep(1200);
            Assert.Equal(sent, Sent(rig, "level"));
        }

        [Fact]
        public void AbsoluteVolumeIsDebouncedAndTruncated()
        {
            using var rig = new Rig().Started();

            // Three quick values: only the last is sent, and 55.7 becomes 55, so exactly one
            // volume request must appear.
            rig.Host.Input("VolumeAbsolut=30");
            rig.Host.Input("VolumeAbsolut=40");
            rig.Host.Input("VolumeAbsolut=55.7");
            Eventually(() => rig.Node.Volume.Value == 55);
            // Extra wait so a late request would show up before the single-request check.
            Thread.Sleep(200);

            Assert.Equal(new[] { "GET /Volume?level=55&tell_slaves=1" }, rig.Requests.Where(r => r.Contains("/Volume")));
        }

        [Fact]
        public void OneInputStepsByTwo()
        {
            using var rig = new Rig().Started();

            rig.Host.Input("VolumeUpDown=true");
            // The node starts at volume 30: true raises it to 32, and false lowers it back to 30.
            Eventually(() => rig.Node.Volume.Value == 32);
            rig.Host.Input("VolumeUpDown=false");
            Eventually(() => rig.Node.Volume.Value == 30);
        }

        [Fact]
        public void TwoInputsRampUntilReleased()
        {
            using var rig = new Rig("VolumeMode=2 Iputs (1 = contiuous down/up, 0 = stopp)").Started();

            rig.Host.Input("VolumeUp=true");
            Eventually(() => rig.Node.Volume.Value >= 40);
            rig.Host.Input("VolumeUp=false");
            AssertRampStops(rig);
            // From 30 the ramp sends 35 and then 40, so each tick moves the level by five.
            Assert.Equal(new[] { "GET /Volume?level=35&tell_slaves=1", "GET /Volume?level=40&tell_slaves=1" }, rig.Requests.Where(r => r.Contains("level")).Take(2));
            double top = rig.Node.Volume.Value;

            rig.Host.Input("VolumeDown=true");
            // A repeated true must not leave a second ramp running after the single release below.
            rig.Host.Input("VolumeDown=true");
            Eventually(() => rig.Node.Volume.Value <= top - 10);
            rig.Host.Input("VolumeDown=false");
            AssertRampStops(rig);
        }

        [Fact]
        public void DimmingStepsWithRepetitionAndRampsWithout()
        {
            using var rig = new Rig("VolumeMode=4-bit dimming DPT3.x", "TelegramRepetition=true").Started();

            // With repetition each telegram is one step: 25 sends db=5 (30 to 35), and -100 sends
            // db=-7 (35 to 28).
            rig.Host.Input("VolumeDimm=25");
            Eventually(() => rig.Node.Volume.Value == 35);
            rig.Host.Input("VolumeDimm=-100");
            Eventually(() => rig.Node.Volume.Value == 28);
            Assert.Equal(new[] { "GET /Volume?db=5", "GET /Volume?db=-7" }, rig.Requests.Where(r => r.Contains("db=")));

            // Switching repetition off at runtime makes the same input ramp, and 0 stops it.
            rig.Host.Set("TelegramRepetition=false");
            rig.Host.Input("VolumeDimm=25");
            Eventually(() => rig.Node.Volume.Value >= 43);
            rig.Host.Input("VolumeDimm=0");
            AssertRampStops(rig);
        }
    }
}

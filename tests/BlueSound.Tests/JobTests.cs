using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static BlueSound.Tests.Rig;

namespace BlueSound.Tests
{
    /// <summary>
    /// Each job end to end: input, Execute, player library, HTTP, the player stand-in, its /Status
    /// and back to the node's outputs.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void ConnectMirrorsThePlayerAndReportsWhenItGoesAway()
        {
            using var rig = new Rig().Started();
            var node = rig.Node;

            // The first queued track fills Title, Artist and Album.
            Assert.Equal(("Song A", "Artist A", "Album A"), (node.Title.Value, node.Artist.Value, node.Album.Value));
            // CoverArtUrl is the player's base address joined with the image path from /Status,
            // here /Artwork?song=0.
            Assert.Equal($"http://127.0.0.1:{rig.Device.Port}/Artwork?song=0", node.CoverArtUrl.Value);
            Assert.Equal(30, node.Volume.Value);
            Assert.Equal((false, false, false, true), (node.IsMuted.Value, node.IsPlaying.Value, node.IsPaused.Value, node.IsStopped.Value));
            Assert.Equal((false, (object)0, 0, false), (node.ShuffleState.Value, node.RepeatState.Value, node.PresetState.Value, node.IsGrouped.Value));

            // Disposing the device cancels its token and closes the listener, which aborts the
            // pending long poll, so the node loses its player.
            rig.Device.Dispose();

            Eventually(() => !node.Connected.Value && node.Title.Value == "not connected");
        }

        [Fact]
        public void MuteFollowsTheInput()
        {
            using var rig = new Rig().Started();

            rig.Host.Input("Mute=true");
            Eventually(() => rig.Node.IsMuted.Value);
            rig.Host.Input("Mute=false");
            Eventually(() => !rig.Node.IsMuted.Value);

            // Each Mute input sends exactly one /Volume request, with mute 1 for true and 0 for
            // false.
            Assert.Equal(new[] { "GET /Volume?mute=1", "GET /Volume?mute=0" }, rig.Requests.Where(r => r.Contains("mute")));
        }

        [Fact]
        public void PlayPauseAndStopFromOneInput()
        {
            using var rig = new Rig().Started();
            var node = rig.Node;

            rig.Host.Input("PlayPause=true");
            Eventually(() => node.IsPlaying.Value && !node.IsStopped.Value);
            rig.Host.Input("PlayPause=false");
            Eventually(() => node.IsPaused.Value && !node.IsPlaying.Value);
            rig.Host.Input("Stop=true");
            Eventually(() => node.IsStopped.Value && !node.IsPaused.Value);
        }

        [Fact]
        public void PlayAndPauseInputsActOnlyOnTrue()
        {
            // With two play inputs, a false on Pause or Stop must send nothing. The final check
            // therefore allows only /Play and /Pause besides /Status.
            using var rig = new Rig("PlayMode=2 Inputs (Play, Pause)").Started();
            var node = rig.Node;

            rig.Host.Input("Play=true");
            Eventually(() => node.IsPlaying.Value);
            rig.Host.Input("Pause=false");
            rig.Host.Input("Stop=false");
            rig.Host.Input("Pause=true");
            Eventually(() => node.IsPaused.Value);

            Assert.Equal(new[] { "GET /Play", "GET /Pause" }, rig.Requests.Where(r => !r.Contains("/Status")));
        }

        [Fact]
        public void SkipMovesThroughTheQueue()
        {
            using var rig = new Rig().Started();

            // By default Skip=true moves forward and Skip=false moves back. /Skip turns song 0
            // into 1. /Back from song 1 gives (1 + n − 1) % n = 0 for any queue of n ≥ 2 tracks.
            rig.Host.Input("Skip=true");
            Eventually(() => rig.Node.Title.Value == "Song B" && rig.Node.CoverArtUrl.Value.EndsWith("song=1"));
            rig.Host.Input("Skip=false");
            Eventually(() => rig.Node.Title.Value == "Song A");
        }

        [Fact]
        public void PreviousAndNextActOnlyOnTrue()
        {
            using var rig = new Rig("SkipMode=2 Inputs (Previous, Next)").Started();

            // Next=false must send nothing, so the request list holds only /Skip and /Back.
            rig.Host.Input("Next=true");
            Eventually(() => rig.Node.Title.Value == "Song B");
            rig.Host.Input("Next=false");
            rig.Host.Input("Previous=true");
            Eventually(() => rig.Node.Title.Value == "Song A");

            Assert.Equal(new[] { "GET /Skip", "GET /Back" }, rig.Requests.Where(r => !r.Contains("/Status")));
        }

        [Fact]
        public void ShuffleAndRepeatFollowTheNodesMappings()
        {
            using var rig = new Rig().Started();
            var node = rig.Node;

            rig.Host.Input("ShuffleMode=true");
            Eventually(() => node.ShuffleState.Value);
            Assert.Contains("GET /Shuffle?state=1", rig.Requests);

            // Input code, the player's repeat state sent, the output code.
            foreach (var (input, sent, output) in new[] { ("1", 1, 2), ("0", 2, 0), ("true", 0, 1), ("false", 2, 0), ("2", 0, 1) })
            {
                // The rows show the node's mapping in both directions. Input 1 sends 1, which
                // reads back as 2. Inputs 0 and false send 2, which reads back as 0. Inputs true
                // and 2 send 0, which reads back as 1. So the player's repeat values 2, 1 and 0
                // show as 0, 2 and 1.
                rig.Host.Input("RepeatMode=" + input);
                Eventually(() => output.Equals(node.RepeatState.Value));
                Assert.Equal($"GET /Repeat?state={sent}", rig.Requests.Last(r => r.Contains("/Repeat")));
            }
            // An input that is none of these codes sends no /Repeat, so the count stays at the
            // five from the loop.
            rig.Host.Input("RepeatMode=sometimes");
            Assert.Equal(5, rig.Requests.Count(r => r.Contains("/Repeat")));
        }

        [Fact]
        public void PresetAndPresetSkip()
        {
            using var rig = new Rig().Started();

            rig.Host.Input("Preset=3");
            Eventually(() => rig.Node.PresetState.Value == 3);
            rig.Host.Input("PresetSkip=true");
            Eventually(() => rig.Node.PresetState.Value == 4);
            rig.Host.Input("PresetSkip=false");
            Eventually(() => rig.Node.PresetState.Value == 3);

            Assert.Contains("GET /Preset?id=+1", rig.Requests);
        }

        [Fact]
        public void GroupAndUnGroupSlaves()
        {
            // Slaves are numbered from 1 in the parameters. Group and UnGroup take such a number,
            // and 0 acts on every slave in order.
            using var rig = new Rig("Count=2", "SlaveIPAddress_1=127.0.0.1", "SlavePort_1=11001", "SlaveIPAddress_2=127.0.0.1", "SlavePort_2=11002").Started();
            var node = rig.Node;

            rig.Host.Input("Group=2");
            Eventually(() => node.IsGrouped.Value);
            Assert.Equal("", node.Info.Value);
            rig.Host.Input("UnGroup=2");
            Eventually(() => !node.IsGrouped.Value);
            rig.Host.Input("Group=0");
            rig.Host.Input("UnGroup=0");
            // The order shows Group=2 adding only port 11002, and the 0 inputs adding and then
            // removing both slaves, in the order 1 then 2.
            Assert.Equal(new[] { "GET /AddSlave?slave=127.0.0.1&port=11002", "GET /RemoveSlave?slave=127.0.0.1&port=11002",
                "GET /AddSlave?slave=127.0.0.1&port=11001", "GET /AddSlave?slave=127.0.0.1&port=11002",
                "GET /RemoveSlave?slave=127.0.0.1&port=11001", "GET /RemoveSlave?slave=127.0.0.1&port=11002" },
                rig.Requests.Where(r => r.Contains("Slave")));

            // A number above Count writes "No Slave n" to Info, while a successful group leaves
            // Info empty.
            rig.Host.Input("Group=3");
            Assert.Equal("No Slave 3", node.Info.Value);
            rig.Host.Input("UnGroup=4");
            Assert.Equal("No Slave 4", node.Info.Value);
        }

        [Fact]
        public async Task DisposeDetachesTheOutputsAndEndsPolling()
        {
            using var rig = new Rig().Started();
            Eventually(() => rig.Requests.Count(r => r.Contains("/Status")) == 2);
            Thread.Sleep(200);

            // Disposing the host disposes the node. The sleeps let any last request land before
            // polls is counted.
            rig.Host.Dispose();
            Thread.Sleep(300);
            int polls = rig.Requests.Count(r => r.Contains("/Status"));
            using (var client = new HttpClient())
            {
                await client.GetStringAsync($"http://127.0.0.1:{rig.Device.Port}/Volume?mute=1");
            }
            Thread.Sleep(2500);

            Assert.Equal(polls, rig.Requests.Count(r => r.Contains("/Status")));
            Assert.False(rig.Node.IsMuted.Value);
        }
    }
}

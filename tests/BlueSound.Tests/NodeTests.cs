/*
 * Checks that a new BlueSound node creates its master playback inputs and leaves the group, slave
 * address and separate previous/next/play/pause inputs null, and that turning SlaveMode on nulls
 * every control input listed.
 */
using LogicModule.Hosting;
using Xunit;

namespace BlueSound.Tests
{
    public class NodeTests
    {
        [Fact]
        public void NewNodeBuildsItsInputsAndSlaveModeRemovesTheMasterOnes()
        {
            var node = new fenrania.logic.BlueOS.BlueSound(new NodeContext());

            Assert.All(new object[] { node.Skip, node.PlayPause, node.Mute, node.Stop, node.ShuffleMode, node.RepeatMode, node.Preset, node.PresetSkip }, Assert.NotNull);
            Assert.All(new object[] { node.Group, node.UnGroup, node.SlaveIPAddress_1, node.SlavePort_1, node.Previous, node.Next, node.Play, node.Pause }, Assert.Null);

            // Setting the value alone, with no further call, must drop the inputs checked below.
            node.SlaveMode.Value = true;

            Assert.All(new object[] { node.Skip, node.Previous, node.Next, node.PlayPause, node.Play, node.Pause, node.Mute, node.Stop,
                node.ShuffleMode, node.RepeatMode, node.Preset, node.PresetSkip, node.Count, node.Group, node.UnGroup, node.SkipMode, node.PlayMode }, Assert.Null);
        }
    }
}

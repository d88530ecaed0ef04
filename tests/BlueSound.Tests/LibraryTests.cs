using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Threading;
using fenrania.logic.BlueOS;
using LogicModule.Hosting;
using LogicModule.ObjectModel.TypeSystem;
using LORDARIO.BluOS;
using Xunit;
using static BlueSound.Tests.Rig;

namespace BlueSound.Tests
{
    /// <summary>
    /// The library calls that the node itself does not use.
    /// </summary>
    public class LibraryTests
    {
        /// <summary>
        /// Knows only "In" and "Out", and any other name gives null. "Out" maps to a text with a
        /// trailing space, so the test checks that LocalizePrefix still yields a single space.
        /// </summary>
        private sealed class Resources : ResourceManager
        {
            public override string GetString(string name, CultureInfo culture)
            {
                return name == "In" ? "Eingang" : name == "Out" ? "Ausgang " : null;
            }
        }

        /// <summary>
        /// Counts each Post and runs the callback on the thread pool with itself set as current. A
        /// continuation posted here therefore sees this context and does not need the thread
        /// blocked in Wait.
        /// </summary>
        private sealed class CountingContext : SynchronizationContext
        {
            public int Posts;

            public override void Post(SendOrPostCallback callback, object state)
            {
                Interlocked.Increment(ref Posts);
                ThreadPool.QueueUserWorkItem(_ => { SetSynchronizationContext(this); callback(state); });
            }
        }

        [Fact]
        public void ListFollowsItsCounterAtTheEnd()
        {
            var typeService = new TypeService();
            // The counter starts at 2, so connecting must build In1 and In2 at once without
            // calling the change callback.
            var count = typeService.CreateInt("INTEGER", "Count", 2);
            var list = new List<IntValueObject>();
            int handled = 0, changes = 0;
            EventHandler<ValueChangedEventArgs> handler = (s, e) => handled++;

            // The creator names each new object from the prefix "In" and its 1-based index.
            OwnListHelpers.ConnectListToCounter(list, count, typeService.GetValueObjectCreator("INTEGER", "In"), handler, () => changes++);
            var first = list.ToArray();
            Assert.Equal(new[] { "In1", "In2" }, list.Select(i => i.Name));
            Assert.Equal(0, changes);

            // Growing to 4 keeps the first two objects and adds In3 and In4 with the handler
            // attached. Setting In4 therefore counts one handled.
            count.Value = 4;
            Assert.Equal(new[] { "In1", "In2", "In3", "In4" }, list.Select(i => i.Name));
            Assert.Same(first[1], list[1]);
            var removed = list[3];
            removed.Value = 7;
            Assert.Equal(1, handled);

            // Shrinking to 1 cuts from the end and detaches the handler, so setting the removed
            // In4 again leaves handled at 1. changes is 2, one per counter change after
            // connecting.
            count.Value = 1;
            removed.Value = 8;
            Assert.Equal(new[] { "In1" }, list.Select(i => i.Name));
            Assert.Same(first[0], list[0]);
            Assert.Equal((1, 2), (handled, changes));

            // A null list, a null creator and a null counter each throw ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => OwnListHelpers.UpdateListLength<IntValueObject>(null, 1, i => null));
            Assert.Throws<ArgumentNullException>(() => OwnListHelpers.UpdateListLength(list, 1, null));
            Assert.Throws<ArgumentNullException>(() => OwnListHelpers.ConnectListToCounter(list, null, i => null, handler));
        }

        [Fact]
        public void LocalizePrefixReplacesAKnownPrefix()
        {
            var resources = new Resources();

            // The prefix is replaced by its resource text, and the rest of the name follows after
            // one space. A name that does not start with the prefix, or a prefix with no resource,
            // gives null.
            Assert.Equal("Eingang 3", resources.LocalizePrefix(CultureInfo.InvariantCulture, "In", "In3"));
            Assert.Equal("Ausgang 2", resources.LocalizePrefix(CultureInfo.InvariantCulture, "Out", "Out2"));
            Assert.Null(resources.LocalizePrefix(CultureInfo.InvariantCulture, "In", "Out2"));
            Assert.Null(resources.LocalizePrefix(CultureInfo.InvariantCulture, "Slot", "Slot1"));
        }

        [Fact]
        public void DelayedActionRunsOnTheCallersContextAfterTheDelay()
        {
            var previous = SynchronizationContext.Current;
            var context = new CountingContext();
            SynchronizationContext ranOn = null;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // The context is set before RunAsync so that the delayed action captures it. The
                // finally restores the previous one for later code on this thread.
                SynchronizationContext.SetSynchronizationContext(context);
                DelayedAction.RunAsync(TimeSpan.FromMilliseconds(200), () => ranOn = SynchronizationContext.Current).Wait();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }

            // The action saw this context, got there through exactly one Post, and finished no
            // earlier than 190 ms, 10 ms under the 200 ms delay.
            Assert.Same(context, ranOn);
            Assert.Equal(1, context.Posts);
            Assert.True(watch.ElapsedMilliseconds >= 190);
        }

        [Fact]
        public void SetVolumeRelativeKeepsTheVolumeWithinRange()
        {
            // The Rig is not started; only its device and its request log are used.
            using var rig = new Rig();
            var player = new BluOsPlayer("127.0.0.1", rig.Device.Port);
            // This call comes before StartListening and sends no level request, as the final check
            // lists only three.
            player.SetVolumeRelative(-5);
            player.StartListening();
            try
            {
                // Each later step starts from the level the previous one set. 30 + 90 = 120 gives
                // 100, 100 − 150 = −50 gives 0, and 0 + 20 gives 20. The levels are already
                // clamped when sent.
                Eventually(() => player.Volume == 30);
                player.SetVolumeRelative(90);
                player.SetVolumeRelative(-150);
                player.SetVolumeRelative(20);
            }
            finally
            {
                player.StopListening();
            }

            // Splitting "GET /Volume?level=100" on '=' and '&' leaves the level as the second
            // part.
            Assert.Equal(new[] { 100, 0, 20 }, rig.Requests.Where(r => r.Contains("level=")).Select(r => int.Parse(r.Split('=', '&')[1])));
        }
    }
}

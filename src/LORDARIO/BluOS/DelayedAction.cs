/*
 * Runs an action after a delay on the caller's synchronization context; calling without one
 * throws.
 */
using System;
using System.Threading.Tasks;

namespace LORDARIO.BluOS
{
    public static class DelayedAction
    {
        public static Task RunAsync(TimeSpan delay, Action action)
        {
            return Task.Delay(delay).ContinueWith(t => action(), TaskScheduler.FromCurrentSynchronizationContext());
        }
    }
}

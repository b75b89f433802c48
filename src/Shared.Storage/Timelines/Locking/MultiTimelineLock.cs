/*
 * Pairs a held lock with the timelines loaded while it was held; disposing releases only the lock
 * and leaves Timelines as it is.
 */
using System;

namespace Shared.Storage.Timelines.Locking
{
    public class MultiTimelineLock : IDisposable
    {
        private readonly IDisposable _timelineLock;

        public Timeline[] Timelines { get; private set; }

        public MultiTimelineLock(IDisposable timelineLock, Timeline[] timelines)
        {
            Timelines = timelines;
            _timelineLock = timelineLock;
        }

        public void Dispose()
        {
            _timelineLock.Dispose();
        }
    }
}

/*
 * Runs a given action on the first Dispose only; Interlocked.Exchange clears it, so repeated or
 * concurrent calls run it at most once.
 */
using System;
using System.Threading;

namespace Oblatix.ManicTime.Shared
{
    public class Disposable : IDisposable
    {
        private Action _onDispose;

        public Disposable(Action onDispose)
        {
            _onDispose = onDispose;
        }

        public void Dispose()
        {
            var action = Interlocked.Exchange(ref _onDispose, null);
            action?.Invoke();
        }
    }
}

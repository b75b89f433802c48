/*
 * Exposes Rx's task pool scheduler, so work scheduled on it runs on thread pool tasks.
 */
using System.Reactive.Concurrency;

namespace Oblatix.ManicTime.Shared
{
    public static class Schedulers
    {
        public static IScheduler TaskPool => TaskPoolScheduler.Default;
    }
}

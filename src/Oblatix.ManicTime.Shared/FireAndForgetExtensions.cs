using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared
{
    public static class FireAndForgetExtensions
    {
        /// <summary>Lets the task run on without waiting for it; if it fails, the failure is written to the application log.</summary>
        public static void Forget(this Task task)
        {
            task.ContinueWith(
                t => ApplicationLog.WriteError(t.Exception.InnerExceptions.Count == 1 ? t.Exception.InnerException : t.Exception),
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
    }
}

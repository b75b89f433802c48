using System;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared
{
    public static class SafeSubscribeExtensions
    {
        /// <summary>Subscribes <paramref name="onNext"/>; an exception it throws is written to the application log and the subscription stays.</summary>
        public static IDisposable SafeSubscribe<T>(this IObservable<T> source, Action<T> onNext)
        {
            return source.Subscribe(value =>
            {
                try
                {
                    onNext(value);
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                }
            });
        }
    }
}

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.AppSettings
{
    /// <summary>A store of scoped settings that publishes them and takes the whole list back when they change.</summary>
    public interface IDynamicSettingsSourceUpdater : IObservable<IReadOnlyList<ScopedDynamicSettings>>, IDisposable
    {
        IReadOnlyList<ScopedDynamicSettings> Settings { get; }

        Task UpdateAsync(IReadOnlyList<ScopedDynamicSettings> settings, CancellationToken cancellationToken);
    }
}

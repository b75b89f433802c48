using System;
using Oblatix.ManicTime.Shared;

namespace Shared.Storage.Multitenancy
{
    public class TenantScopeFactory
    {
        /// <summary>Makes the user the ambient tenant until the scope is disposed.</summary>
        public IDisposable Create(int ownerId)
        {
            // The outer tenant is kept so that disposing a nested scope restores it instead of
            // clearing the tenant.
            var previous = TenantAccessor.Current.Value;
            TenantAccessor.Current.Value = new Tenant(ownerId);
            return new Disposable(() => TenantAccessor.Current.Value = previous);
        }
    }
}

using System.Threading;

namespace Shared.Storage.Multitenancy
{
    /// <summary>The ambient tenant; null outside a tenant scope (one tenant).</summary>
    public class TenantAccessor
    {
        internal static readonly AsyncLocal<Tenant> Current = new AsyncLocal<Tenant>();

        public Tenant Tenant => Current.Value;
    }
}

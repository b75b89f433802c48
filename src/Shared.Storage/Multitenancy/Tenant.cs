/*
 * A tenant identified only by its nullable user id; two tenants are equal when their ids are,
 * which includes two tenants with a null id.
 */
namespace Shared.Storage.Multitenancy
{
    /// <summary>The user whose data a report update works on.</summary>
    public class Tenant
    {
        public int? UserId { get; }

        public Tenant(int? userId)
        {
            UserId = userId;
        }

        public override bool Equals(object obj)
        {
            return obj is Tenant other && UserId == other.UserId;
        }

        public override int GetHashCode()
        {
            return UserId.GetHashCode();
        }
    }
}

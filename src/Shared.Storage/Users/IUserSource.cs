namespace Shared.Storage.Users
{
    /// <summary>Where an authenticated user comes from, such as <see cref="TestUser"/>.</summary>
    public interface IUserSource
    {
    }
}

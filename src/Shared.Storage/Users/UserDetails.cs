/*
 * Holds a user's name, set once through the constructor.
 */
namespace Shared.Storage.Users
{
    public class UserDetails
    {
        public string Name
        {
            get;
            private set;
        }

        public UserDetails(string name)
        {
            Name = name;
        }
    }
}

using System.Linq;

namespace Shared.Storage
{
    /// <summary>Tells whether a value can serve as a document id.</summary>
    public static class KeyValidator
    {
        public static bool IsValid(string key)
        {
            return !string.IsNullOrWhiteSpace(key) && !key.Any(char.IsControl);
        }
    }
}

namespace Shared.Storage.Caching
{
    /// <summary>One change of a cached value; a null value means it was removed.</summary>
    public class CachedValueUpdated<TKey, TValue>
    {
        public TKey Key { get; }
        public TValue Value { get; }

        public CachedValueUpdated(TKey key, TValue value)
        {
            Key = key;
            Value = value;
        }
    }
}

namespace FluentGrid
{
    /// <summary>
    /// A key and its value; a class, so a search that finds nothing gives null.
    /// </summary>
    class KeyValue<TKey, TValue>
    {
        public KeyValue(TKey key, TValue value)
        {
            Key = key;
            Value = value;
        }

        public TKey Key { get; private set; }

        public TValue Value { get; private set; }
    }
}

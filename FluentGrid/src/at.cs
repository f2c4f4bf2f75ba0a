namespace FluentGrid
{
    /// <summary>
    /// A key and its value; a class, so a search that finds nothing gives null.
    /// </summary>
#pragma warning disable CS8981 // the grid's callers name it in lower case
    class at<TKey, TValue>
#pragma warning restore CS8981
    {
        public at(TKey key, TValue value)
        {
            Key = key;
            Value = value;
        }

        public TKey Key { get; private set; }

        public TValue Value { get; private set; }
    }
}

namespace FluentGrid
{
    /// <summary>
    /// Insert writes new rows; Update rewrites rows that already exist.
    /// </summary>
    public enum WriteMode
    {
        Insert,
        Update
    }
}

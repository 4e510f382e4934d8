namespace Cyvira.Core.Commands
{
    /// <summary>
    /// The mixing commands resolve gas IDs against the device gas table (the same table
    /// MixComponent reads); Mix is the attempts count passed to that table query.
    /// </summary>
    public static class TableID
    {
        public const int Mix = 3;
    }
}

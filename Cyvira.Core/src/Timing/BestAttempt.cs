namespace Cyvira.Core.Timing
{
    /// <summary>
    /// Attempts count for queries that should retry the usual number of times.
    /// </summary>
    public static class BestAttempt
    {
        public const int Default = 3;
    }
}

using System;

namespace Cyvira.Core.Values
{
    /// <summary>
    /// How old a cached IO reading may be before a value read asks the board again.
    /// </summary>
    public static class Timeouts
    {
        public static readonly TimeSpan Default = TimeSpan.FromMilliseconds(500);
        public static readonly TimeSpan Min = TimeSpan.FromMilliseconds(50);
    }
}

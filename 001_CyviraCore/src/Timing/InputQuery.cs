using System.Diagnostics.CodeAnalysis;
using Cyvira.Core.Util;

namespace Cyvira.Core.Timing
{
    /// <summary>
    /// Default number of attempts for an input query.
    /// </summary>
    public static class InputQuery
    {
        public const int DefaultAttempts = 3;
    }
}

/*
 * Converts BootloaderResult members to and from integer codes through one shared table, so both
 * directions use the same pairs.
 */
using System.Collections.Immutable;
using Cyvira.Core.Util;

namespace Cyvira.Core.Data;

public static class BootloaderResultUtil {
    private static readonly ImmutableList<(BootloaderResult type, int value)> Values = new[] {
        (BootloaderResult.Success, 0),
        (BootloaderResult.MissingParameter, 1),
        (BootloaderResult.InvalidValue, 2),
        (BootloaderResult.InvalidCommand, 3),
        (BootloaderResult.HardwareError, 4),
    }.ToImmutableList();

    /// <summary>
    /// A member missing from Values reaches RequireValue with a message naming it.
    /// </summary>
    public static int Value(this BootloaderResult source) {
        return Values.ValueByKey(source).RequireValue($"Unexpected {nameof(BootloaderResult)} value ({source}).");
    }

    /// <summary>
    /// For example, From(3) gives InvalidCommand, while From(7) has no entry and gets the failure
    /// message.
    /// </summary>
    public static BootloaderResult From(int source) {
        return Values.KeyByValue(source).RequireValue($"Failed to convert int ({source}) to {nameof(BootloaderResult)}.");
    }
}

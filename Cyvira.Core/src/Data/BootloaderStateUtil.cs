/*
 * Converts BootloaderState members to and from integer codes through one shared table, so both
 * directions use the same pairs.
 */
using System.Collections.Immutable;
using Cyvira.Core.Util;

namespace Cyvira.Core.Data;

public static class BootloaderStateUtil {
    private static readonly ImmutableList<(BootloaderState type, int value)> Values = new[] {
        (BootloaderState.Unchanged, 0),
        (BootloaderState.ErasedAndReady, 1),
        (BootloaderState.ProgrammedPartial, 2),
        (BootloaderState.ProgrammedComplete, 3),
        (BootloaderState.FailedErase, 4),
        (BootloaderState.FailedProgram, 5),
    }.ToImmutableList();

    /// <summary>
    /// A member missing from Values reaches RequireValue with a message naming it.
    /// </summary>
    public static int Value(this BootloaderState source) {
        return Values.ValueByKey(source).RequireValue($"Unexpected {nameof(BootloaderState)} value ({source}).");
    }

    /// <summary>
    /// For example, From(4) gives FailedErase, while From(6) has no entry and gets the failure
    /// message.
    /// </summary>
    public static BootloaderState From(int source) {
        return Values.KeyByValue(source).RequireValue($"Failed to convert int ({source}) to {nameof(BootloaderState)}.");
    }
}

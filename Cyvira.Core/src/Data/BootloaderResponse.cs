/*
 * Pairs a bootloader result with a bootloader state, and Structure exposes both as one tuple.
 */
using Cyvira.Core.Util;

namespace Cyvira.Core.Data;

public class BootloaderResponse : Structural {
    public BootloaderResponse(BootloaderResult result, BootloaderState state) {
        var _result = result;
        var _state = state;
        Result = _result;
        State = _state;
    }

    public BootloaderResult Result { get; }
    public BootloaderState State { get; }

    public override object Structure => (Result, State);
}

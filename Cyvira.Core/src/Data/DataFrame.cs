/*
 * Holds a list of measurements alongside an Original string; Structure is built from the
 * measurements alone, leaving Original out.
 */
using System.Collections.Immutable;
using Cyvira.Core.Util;

namespace Cyvira.Core.Data;

public class DataFrame : Structural {
    public DataFrame(ImmutableList<Measurement> data, string original) {
        var _data = data;
        var _original = original;
        Data = _data;
        Original = _original;
    }

    public ImmutableList<Measurement> Data { get; }
    public string Original { get; }

    public override object Structure => Data.Structural();
}

/*
 * Wraps a list of measurement descriptions, exposing it through Structure via Structural().
 */
using System.Collections.Immutable;
using Cyvira.Core.Util;

namespace Cyvira.Core.Data;

public class DataFrameInfo : Structural {
    public DataFrameInfo(ImmutableList<MeasurementInfo> info) {
        Info = info;
    }

    public ImmutableList<MeasurementInfo> Info { get; }

    public override object Structure => Info.Structural();
}

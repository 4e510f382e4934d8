using System.Diagnostics.CodeAnalysis;
using Cyvira.Core.Util;

namespace Cyvira.Core.Data;

public class ControlType : Structural {
    public static readonly ControlType None = new(new Option<Statistic>());

    private readonly Option<Statistic> Value;

    private ControlType(Option<Statistic> value) {
        Value = value;
    }

    public override object Structure => Value;

    public static ControlType Statistic(Statistic statistic) {
        return new(statistic);
    }

    public bool HasControl(
#if NETSTANDARD2_1
        [MaybeNullWhen(false)] 
#endif
        out Statistic statistic
    ) {
        return Value.HasValue(out statistic!);
    }
}

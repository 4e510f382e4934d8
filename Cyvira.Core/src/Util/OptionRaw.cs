/*
 * Declares a non-generic value test, annotated so that value may be null when it returns false.
 */
using System.Diagnostics.CodeAnalysis;

namespace Cyvira.Core.Util
{

    public interface OptionRaw
    {
        bool HasValueRaw([MaybeNullWhen(false)] out object value);
    }

}

/*
 * True for any generic type whose definition is Option<>, such as Option<int>.
 * OptionConverter.CanConvert uses this test.
 */
using System;

namespace Cyvira.Core.Serialization
{
    public static class Util
    {
        public static bool IsOptionType(this Type type) =>
            type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Core.Util.Option<>);
    }
}

/*
 * Lets Json.NET read and write Option<T> values. None is written as JSON null, and Some is written
 * as the plain JSON of its inner value. The value type is known only at run time, so building
 * None, building Some and testing for a value all go through reflection on the constructed Option
 * type.
 */
using System;
using Newtonsoft.Json;

namespace Cyvira.Core.Serialization
{
    public class OptionConverter : JsonConverter
    {
        public override bool CanConvert(Type type)
        {
            return type.IsOptionType();
        }

        public override object ReadJson(JsonReader reader, Type type, object existing, JsonSerializer serializer)
        {
            var valueType = type.GetGenericArguments()[0];
            // A null token yields None. Any other token is deserialized as the generic argument
            // type and wrapped, so 5 read as Option<int> becomes Some(5).
            return reader.TokenType == JsonToken.Null
                ? OptionNone(type: valueType)
                : OptionSome(
                    type: valueType,
                    value: serializer.Deserialize(reader, valueType)
                );
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Writes the inner value when present and a JSON null otherwise, which is the shape
            // ReadJson expects.
            serializer.Serialize(writer, OptionHasValue(value, out var inner)
                ? inner
                : null);
        }


        private static object OptionNone(Type type)
        {
            return typeof(Core.Util.Option<>)
                .MakeGenericType(type)
                .GetField(nameof(Core.Util.Option<object>.None))!
                .GetValue(default);
        }

        private static object OptionSome(Type type, object value)
        {
            return typeof(Core.Util.Option)
                .GetMethod(nameof(Core.Util.Option.Some))!
                .MakeGenericMethod(type)
                .Invoke(default, new[] { value });
        }

        private static bool OptionHasValue(
            object option,
            out object value
        )
        {
            // Reflection Invoke copies HasValue's out parameter back into this array slot, so the
            // inner value is read from arguments[0] after the call.
            var arguments = new object[1];
            var hasValue = (bool)typeof(Core.Util.Option<>)
                .MakeGenericType(option.GetType().GetGenericArguments()[0])
                .GetMethod(nameof(Core.Util.Option<object>.HasValue))
                .Invoke(option, arguments);
            value = arguments[0];
            return hasValue;
        }
    }
}

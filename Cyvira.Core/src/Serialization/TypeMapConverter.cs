/*
 * Serializes a source type as its mapped target type, and on read deserializes the target and
 * converts it back. Maps come from AddMap. Matching uses the exact type, so subclasses of a source
 * type are not converted.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using Newtonsoft.Json;

namespace Cyvira.Core.Serialization
{
    public class TypeMapConverter : JsonConverter
    {
        private ImmutableList<TypeMap> Maps = ImmutableList<TypeMap>.Empty;

        public void AddMap<S, T>(Func<S, T> toTarget, Func<T, S> toSource)
        {
            Maps = Maps.Add(TypeMap.From(toTarget, toSource));
        }
        
        public override bool CanConvert(Type type) => Maps.Select(x => x.SourceType).Contains(type);


        public override object ReadJson(JsonReader reader, Type type, object value, JsonSerializer serializer)
        {
            // Find returns the first map added for this type, so any later map for the same source
            // type is not used. CanConvert has already confirmed that a map exists.
            var map = Maps.Find(x => x.SourceType == type);
            return map.ToSource(serializer.Deserialize(reader, map.TargetType));
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var map = Maps.Find(x => x.SourceType == value.GetType());
            serializer.Serialize(writer, map.ToTarget(value));
        }
    }
}

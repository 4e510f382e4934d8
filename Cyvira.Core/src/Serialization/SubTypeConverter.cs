/*
 * Reads and writes polymorphic objects by tagging them with a "$type" property that holds the
 * runtime type's short name. Registered base types decide which declared types this converter
 * handles. On read, the name (or an alias of it) is matched against loaded types assignable to the
 * declared type. On write, the object is serialized separately and merged in after the "$type"
 * property. Both directions recurse through the owning JSONService, and a SkipNext flag makes the
 * next CanConvert decline so that the recursive call uses ordinary serialization.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Reflection;
using System.Threading;
using Cyvira.Core.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EnumerableUtil = System.Linq.Enumerable;

namespace Cyvira.Core.Serialization
{
    public class SubTypeConverter : JsonConverter
    {
        /// This cannot be configured like it is in
        /// <a href="https://www.newtonsoft.com/json/help/html/ConvertJsonToOrFromADerivedType.htm">here</a>
        /// because it is handled at the <c>JsonConvert.DeserializeObject</c> level, not the
        /// <c>JsonSerializer</c> level, and thus is not customizable
        private const string TypeProperty = "$type";

        private readonly JSONService JSONService;
        /// <summary>
        /// Registered base types. A declared type qualifies when any of these is assignable from
        /// it, so registering a base type also covers all of its subclasses.
        /// </summary>
        private ImmutableList<Type> Types = ImmutableList<Type>.Empty;
        /// <summary>
        /// Pairs of sub-type and alternate name. On read, an alias that equals the $type value adds
        /// that sub-type's short Name to the candidate names.
        /// </summary>
        private ImmutableList<(Type type, string alias)> SubTypeAliases = ImmutableList<(Type type, string alias)>.Empty;

        /// <summary>
        /// AsyncLocal scopes the skip flag to the current async flow, so a flag set before one
        /// recursive call is not read by unrelated flows.
        /// </summary>
        private readonly AsyncLocal<bool> SkipNext = new()
        {
            Value = false
        };

        public SubTypeConverter(JSONService jsonService)
        {
            this.JSONService = jsonService;
        }

        public void AddType<T>()
        {
            AddType(typeof(T));
        }

        public void AddType(Type type)
        {
            Types = Types.Add(type);
        }

        public void AddTypeAlias(Type subType, string alias)
        {
            SubTypeAliases = SubTypeAliases.Add((subType, alias));
        }

        public override bool CanConvert(Type type)
        {
            // Consumes the flag that was set just before a recursive call, so only the first type
            // check of that call declines. Nested members can still use sub-type conversion.
            if (SkipNext.Value)
            {
                SkipNext.Value = false;
                return false;
            }

            return Types.TryFind(x => x.IsAssignableFrom(type)).HasValue(out _);
        }


        public override object ReadJson(JsonReader reader, Type type, object value, JsonSerializer serializer)
        {
            var jToken = JToken.Load(reader);
            if (jToken is not JObject jObject) throw new JsonSerializationException(
                $"Expected a JSON object during sub-type conversion (read), but got ({jToken}).");
            if (!jObject.ContainsKey(TypeProperty))
                throw new JsonSerializationException($"Expected $type property during sub-type conversion.");

            var subTypeName = jObject.Value<string>(TypeProperty);
            
            if (subTypeName == null)
                throw new JsonSerializationException("Failed to get non-null string value of property $type.");

            // The raw $type value is the first candidate, followed by the short names of sub-types
            // aliased to it. With Pump aliased as "P", a $type of "P" searches for "P" or "Pump".
            var aliases = SubTypeAliases.Where(x => x.Item2 == subTypeName).Select(x => x.type.Name)
                .Prepend(subTypeName);

            // Matches on short Name only and searches all loaded assemblies, keeping the first
            // assignable match. When nothing matches, RequireValue fails and lists the candidates.
            var subType = EnumerableUtil.SelectMany(AppDomain.CurrentDomain.GetAssemblies(), x => x.GetTypes())
                .Where(type.IsAssignableFrom)
                .TryFind(
                    a => aliases.Contains(a.Name)
                ).RequireValue($"Failed to find sub-type ({string.Join("|",aliases)}) of type ({type.Name})).");

            if (subType.IsAbstract)
                throw new JsonSerializationException(
                    "Type specified by $type is abstract and cannot be created during sub-type conversion.");

            // $type is removed so that the recursive deserialize does not treat it as a member.
            // SkipNext keeps that call from routing the sub-type back into this converter.
            jObject.Remove(TypeProperty);
            using var reader1 = jObject.CreateReader();
            SkipNext.Value = true;
            return JSONService.Deserialize(jObject.ToString(), subType);
        }

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            // The short type Name goes into a fresh object first, and the separately serialized
            // body is merged after it, so "$type" leads the output.
            var type = value!.GetType();
            var typeJObject = new JObject { { TypeProperty, new JValue(type.Name) } };
            using var tokenWriter = new JTokenWriter();
            SkipNext.Value = true;
            JToken subJToken;
            try
            {
                // Goes through a string so that the recursive call uses the service's full
                // settings. Any failure there is replaced with a JsonSerializationException naming
                // the value.
                subJToken = JToken.Parse(JSONService.Serialize(value));
            }
            catch (Exception)
            {
                throw new JsonSerializationException($"Failed to serialize {value}");
            }

            if (subJToken is not JObject subJObject) 
                throw new JsonSerializationException(
                    $"Expected a JSON object during sub-type conversion (write), but got ({subJToken}).");
            // A $type member in the body would collide with the type marker, so it is rejected
            // instead of being merged.
            if (subJObject.ContainsKey(TypeProperty))
                throw new JsonSerializationException(
                    "Cannot use sub-type conversion to serialize object with member ($type) because it is " +
                    "reserved for storing the object type.");
            typeJObject.Merge(subJObject);
            typeJObject.WriteTo(writer);
        }
    }
}

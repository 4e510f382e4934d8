using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Cyvira.Core.Logs;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using Option = Cyvira.Core.Util.Option;

namespace Cyvira.Core.Serialization
{
    /// <summary>
    /// Wraps one JsonSerializerSettings instance; registration methods mutate its converter list
    /// under Lock, so later calls see the added converters.
    /// </summary>
    public class JSONService
    {
        public static JSONService Minimal
        {
            get
            {
                // Plain resolver, no converters and no indentation, so Option, subtype and
                // type-map handling are absent here.
                return new(
                    formatting: Formatting.None,
                    contractResolver: CustomResolver.Default.Update(),
                    converters: ImmutableList<JsonConverter>.Empty
                );
            }
        }

        /// While custom resolver and converters are order
        /// independent, their configuration is not necessarily,
        /// thus a custom impl of this class should take care in
        /// enforcing the correct ordering.
        public static JSONService Default
        {
            get
            {
                // Converters listed here run in list order after the SubTypeConverter inserted at
                // index 0.
                return new JSONService(
                        formatting: Formatting.Indented,
                        contractResolver: new CustomResolver(
                            ignoreMembers: ImmutableList.ToImmutableList(new[]
                            {
                                (typeof(IStructural), ImmutableList.ToImmutableList(new[] {"Structure"})),
                                (typeof(IChange),
                                    ImmutableList.ToImmutableList(new[] {"Changes"}))
                            }),
                            ignoreMembersByType:
                            ImmutableList.ToImmutableList(new[] { typeof(IObservable<>) }),
                            requireNonNull: true,
                            allowOptionalConstructorParams: true
                        ),
                        converters: ImmutableList.ToImmutableList<JsonConverter>(new JsonConverter[]
                        {
                            new StringEnumConverter(),
                            new IsoDateTimeConverter(),
                            new OptionConverter(),
                            new TypeMapConverter()
                        })
                    )
                    // Note: this must come after the custom resolver and
                    // other basic converters that could be non-serializable.
                    .Also(service => service.Settings.Converters.Insert(
                        index: 0, // converters are evaluated in order, thus always prefer subtype conversion.
                        item: new SubTypeConverter(jsonService: service)
                    ));
            }
        }

        private readonly object Lock = new();
        private readonly JsonSerializerSettings Settings;

        public JSONService(Formatting formatting, IContractResolver contractResolver, ImmutableList<JsonConverter> converters)
        {
            // Replace makes collections and objects be rebuilt from JSON rather than merged into
            // constructor defaults; DateParseHandling.None leaves date strings for the
            // IsoDateTimeConverter.
            Settings = new JsonSerializerSettings
            {
                Formatting = formatting,
                ObjectCreationHandling = ObjectCreationHandling.Replace,
                MissingMemberHandling = MissingMemberHandling.Ignore,
                DateParseHandling = DateParseHandling.None,
                ContractResolver = contractResolver,
                Converters = converters.ToList()
            };
        }

        /// Mapping Types: 
        /// In some cases, you may need to serialize an existing type
        /// like Inverter but without the explicit references. Or perhaps
        /// you need to serialize some class with a reserved member
        /// used by the subtype conversion. (Structural is the incorrect
        /// way to serialize structure and exposes internals.)
        /// Mapping types is a way to get around this - it reduces complexity via duplication.
        public void MapType<S, T>(Func<S, T> toTarget, Func<T, S> toSource)
        {
            // Creates the TypeMapConverter on first use, so maps can be added to a service built
            // without one; later maps share the first converter found.
            lock (Lock)
            {
                if (!Settings.Converters.Any(x => x is TypeMapConverter))
                {
                    Settings.Converters.Add(new TypeMapConverter());
                }

                Settings.Converters.OfType<TypeMapConverter>().First().AddMap(toTarget, toSource);
            }
        }

        public void HandleSubTypes<T>()
        {
            HandleSubTypes(typeof(T));
        }

        public void HandleSubTypes(Type type)
        {
            lock (Lock)
            {
                // Appended at the end when absent, so here it runs after every converter already
                // in the list, unlike in Default where it goes first.
                if (!Settings.Converters.Any(x => x is SubTypeConverter))
                {
                    Settings.Converters.Add(new SubTypeConverter(this));
                }

                Settings.Converters.OfType<SubTypeConverter>().First().AddType(type);
            }
        }

        public void SubTypeAlias(Type subType, string alias)
        {
            lock (Lock)
            {
                if (!Settings.Converters.Any(x => x is SubTypeConverter))
                {
                    Settings.Converters.Add(new SubTypeConverter(this));
                }

                Settings.Converters.OfType<SubTypeConverter>().First().AddTypeAlias(subType, alias);
            }
        }

        /// Default is <c>true</c>
        public bool RequireNonNull(Core.Util.Option<bool> value = default)
        {
            lock (Lock)
            {
                var resolver = Settings.ContractResolver as CustomResolver;
                // Only a CustomResolver carries this flag, so Minimal-style services with another
                // resolver throw.
                if (resolver == null)
                    throw new InvalidOperationException("Custom Resolver not configured.");
                value.IfSome(x => resolver.RequireNonNull = x);
                return resolver.RequireNonNull;
            }
        }


        public T Deserialize<T>(string value) =>
            (T)Deserialize(value, typeof(T));

        public object Deserialize(string value, Type type)
        {
            // Only the read of Settings is locked; the serializer then uses the same settings
            // object outside the lock.
            return JsonConvert.DeserializeObject(value, type,
                Lock.Lock(() => Settings));
        }

        public async Task<T> DeserializeFromFile<T>(string path)
        {
            var data = await File.ReadAllTextAsync(path);
            return Deserialize<T>(data);
        }

        public string Serialize(object value) =>
            JsonConvert.SerializeObject(value,
                Lock.Lock(() => Settings));

        public async Task SerializeToFile<T>(string path, T source)
        {
            await File.WriteAllTextAsync(path, Serialize(value: source));
        }
    }
}

/*
 * A Json.NET contract resolver that removes members named per type, or members whose property or
 * field type matches a listed type. It can also mark each non-Option property as required, and it
 * matches constructor parameters to properties, optionally accepting an Option<T> parameter for a
 * property of type T. All settings are fixed at construction except RequireNonNull, which sits in
 * a Locked<bool> and can be set later. Update returns a new resolver and copies every option not
 * passed.
 */
using Cyvira.Core.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Cyvira.Core.Serialization;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Reflection;
using static Cyvira.Core.Util.LockedUtil;

namespace Cyvira.Core.Serialization
{
	public class CustomResolver : DefaultContractResolver
	{
		/// <summary>
		/// Shared resolver with nothing ignored and both flags off.
		/// </summary>
		public static readonly CustomResolver Default = new CustomResolver(
			ImmutableList<(Type, ImmutableList<string>)>.Empty,
			ImmutableList<Type>.Empty,
			false,
			false
		);
		
		public ImmutableList<(Type type, ImmutableList<string> names)> IgnoreMembers { get; }
		public ImmutableList<Type> IgnoreMembersByType { get; }
		/// <summary>
		/// Held in a Locked&lt;bool&gt; so the flag can be read and written from different threads.
		/// </summary>
		private readonly Locked<bool> _RequireNonNull = LockedUtil.Locked(false);
		public bool RequireNonNull
		{
			get => _RequireNonNull.Value;
			set => _RequireNonNull.Value = value;
		}
		public bool AllowOptionalConstructorParams { get; }
		
		
		public CustomResolver(ImmutableList<(Type, ImmutableList<string>)> ignoreMembers, ImmutableList<Type> ignoreMembersByType, bool requireNonNull, bool allowOptionalConstructorParams)
		{
		 	IgnoreMembers = ignoreMembers;
		 	IgnoreMembersByType = ignoreMembersByType;
		 	RequireNonNull = requireNonNull;
		 	AllowOptionalConstructorParams = allowOptionalConstructorParams;
		}

		/// <summary>
		/// Each omitted Option falls back to this instance's current value, so
		/// Update(requireNonNull: true) changes only that flag.
		/// </summary>
		public CustomResolver Update(
			Option<ImmutableList<(Type type, ImmutableList<string> names)>> ignoreMembers = default,
			Option<ImmutableList<Type>> ignoreMembersByType = default,
			Option<bool> requireNonNull = default,
			Option<bool> allowOptionalConstructorParams = default
		) => new CustomResolver(
			ignoreMembers.Or(() => IgnoreMembers),
			ignoreMembersByType.Or(() => IgnoreMembersByType),
			requireNonNull.Or(() => RequireNonNull),
			allowOptionalConstructorParams.Or(() => AllowOptionalConstructorParams)
		);
		
		protected override List<MemberInfo> GetSerializableMembers(Type type)
		{
			var members = base.GetSerializableMembers(type);
            foreach (var (t, names) in IgnoreMembers)
            {
                // IsAssignableFrom makes an entry apply to the listed type and to every type
                // derived from or implementing it. Names must equal MemberInfo.Name exactly.
                if (t.IsAssignableFrom(type)) foreach (var name in names) members.RemoveAll(x => x.Name == name);
            }
            foreach (var ignore in IgnoreMembersByType)
            {
                // SameAs compares generic definitions, so ignoring List<int> also drops members
                // typed List<string>.
                members.RemoveAll(x => x is PropertyInfo propertyInfo && SameAs(propertyInfo.PropertyType, ignore));
                members.RemoveAll(x => x is FieldInfo fieldInfo && SameAs(fieldInfo.FieldType, ignore));
            }

            return members;
		}
		
        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization) => base
            .CreateProperty(member, memberSerialization)
            .Also(x => { if (RequireNonNull && !(x.PropertyType != null && Util.IsOptionType(x.PropertyType))) x.Required = Required.Always; });

        protected override IList<JsonProperty> CreateConstructorParameters(ConstructorInfo constructor, JsonPropertyCollection memberProperties)
        {
            var constructorParameters = constructor.GetParameters();
            var propertyCollection = new JsonPropertyCollection(constructor.DeclaringType);
            foreach (var parameterInfo in constructorParameters)
            {
                // A parameter without a name cannot be matched to a JSON property.
                if (parameterInfo.Name == null) continue;

                var matchingProperty = MatchProperty(memberProperties, parameterInfo.Name, parameterInfo.ParameterType);

                if (matchingProperty == null && parameterInfo.Name == null) continue;

                // The base method receives matchingProperty even when it is null, and only
                // non-null results are added.
                var property = CreatePropertyFromConstructorParameter(matchingProperty, parameterInfo);
                if (property != null) propertyCollection.AddProperty(property);
            }

            return propertyCollection;
        }

        private JsonProperty MatchProperty(JsonPropertyCollection properties, string name, Type type)
        {
            if (name == null) return null;

            // GetClosestMatchProperty tries an exact name match first and then a case-insensitive
            // one.
            var property = properties.GetClosestMatchProperty(name);
            if (property == null) return null;

            if (AllowOptionalConstructorParams)
            {
                var isOptionType = Util.IsOptionType(type);
                // An Option<int> parameter is compared against an int property.
                if (isOptionType) type = type.GetGenericArguments()[0];
                
                if (property.PropertyType != type) return null;
                // This changes the Required setting on the member property itself, so a JSON key
                // that feeds an Option parameter may be missing.
                if (isOptionType) property.Required = Required.Default;
            }
            else
            {
                if (property.PropertyType != type) return null;
            }
            return property;
        }

        /// <summary>
        /// List&lt;int&gt; and List&lt;string&gt; count as the same, but List&lt;int&gt; and int do
        /// not.
        /// </summary>
        internal static bool SameAs(Type type, Type other) =>
            type == other || type.IsGenericType && other.IsGenericType && type.GetGenericTypeDefinition() == other.GetGenericTypeDefinition();
	}
}

/*
 * Stores an entity ID together with a lookup function. Nothing is cached: every call to Resolve
 * runs the lookup again with the stored ID. Require unwraps the result, or fails with a message
 * that includes the subclass's Name. Structure is just the ID.
 */
using System;
using Cyvira.Core.Util;

namespace Cyvira.Core.References
{
    public abstract class Reference : Structural
    {
        public Guid ID { get; }

        public override object Structure => ID;

        public Reference(Guid id)
        {
            ID = id;
        }
    }

    public abstract class Reference<T> : Reference
    {
        protected readonly Func<Guid, Option<T>> _Resolve;
        protected abstract string Name { get; }

        public Reference(
            Guid id,
            Func<Guid, Option<T>> resolve
        ) : base(id)
        {
            _Resolve = resolve;
        }

        public Option<T> Resolve() => _Resolve(ID);

        public T Require() => Resolve().RequireValue($"Failed to resolve {Name} Reference.");
    }
}

/*
 * Makes the item-list stream also fire when any item reports its own changes.
 */
using Cyvira.Core.Timing;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive.Linq;

namespace Cyvira.Core.Util
{
	public abstract class UniqueChangingItemManager<T> : UniqueItemManager<T> where T : IChange
	{
		public override IObservable<ImmutableList<Unique<T>>> ItemsChanges => base.ItemsChanges.WithChanges(xs => xs.Select(x => x.Value.Changes.All()).Merge());
	}
}

/*
 * The base for managers of items with a Guid. Add, Update and Remove run one at a time through an
 * AsyncQueue. Each runs the Before hooks, replaces the item list, runs the After hooks and then
 * raises the matching event. Subclasses supply Name for error messages and may override the four
 * hooks. Changes is built from ItemsChanges.
 */
using Cyvira.Core.Timing;
using Cyvira.Core.Util;
using System;
using System.Collections.Immutable;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using static Cyvira.Core.Util.EnumerableUtil;
using static Cyvira.Core.Util.UniqueUtil;

namespace Cyvira.Core.Util
{
	public abstract class UniqueItemManager<T>: IChange
	{
		protected abstract string Name { get; }
		
		public Changes Changes => new Changes()
			.With(ItemsChanges);

		private readonly Subject<Unique<T>> _Added = new Subject<Unique<T>>();
		/// <summary>
		/// Observers receive events through OnTaskPool rather than on the thread that changed the
		/// list.
		/// </summary>
		public IObservable<Unique<T>> Added => _Added.OnTaskPool();
		 
		private readonly Subject<(Unique<T> oldUnique, Unique<T> newUnique)> _Updated = new Subject<(Unique<T> oldUnique, Unique<T> newUnique)>();
		public IObservable<(Unique<T> oldUnique, Unique<T> newUnique)> Updated => _Updated.OnTaskPool();

		private readonly Subject<Unique<T>> _Removed = new Subject<Unique<T>>();
		public IObservable<Unique<T>> Removed => _Removed.OnTaskPool();

		protected readonly Signal<ImmutableList<Unique<T>>> _Items = SignalUtil.Signal(ImmutableList<Unique<T>>.Empty);
		public ImmutableList<Unique<T>> Items => _Items.Value;
		public virtual IObservable<ImmutableList<Unique<T>>> ItemsChanges => _Items.Values;
		
		/// <summary>
		/// Serialises all changes to the list, so the hooks of one operation never overlap those of
		/// another.
		/// </summary>
		protected readonly AsyncQueue Queue = new AsyncQueue();

		public Option<Unique<T>> Find(Guid id) => Items.TryFind(x => x.ID == id);

		/// <summary>
		/// The item is already in the list when AfterAdd runs, and Added fires only after both
		/// hooks have finished.
		/// </summary>
		public async Task<Unique<T>> Add(Unique<T> item) => await Queue.Run(async () =>
		{
			await BeforeAdd(item);
			_Items.Update(x => x.Add(item));
			await AfterAdd(item);
			_Added.OnNext(item);
			return item;
		});

		/// <summary>
		/// Wraps the value with a fresh Guid.
		/// </summary>
		public async Task<Unique<T>> Add(T value) => await Add(value.Unique(Guid.NewGuid()));

		/// <summary>
		/// An update runs as a removal of the old item followed by an add of the new one, which
		/// keeps the same ID. Replace puts the new item at the old item's position in the list.
		/// </summary>
		public async Task Update(Guid id, T value) => await Queue.Run(async () =>
		{
			// An unknown ID throws, and the list is left unchanged.
			if (!_Items.Value.TryFind(x => x.ID == id).HasValue(out var oldItem)) throw new Exception($"{Name} with ID ({id}) does not exist.");
			var newItem = value.Unique(id);
			await BeforeRemove(oldItem);
			await BeforeAdd(newItem);
			_Items.Update(x => x.Replace(oldItem, newItem));
			await AfterRemove(oldItem);
			await AfterAdd(newItem);
			_Updated.OnNext((oldItem, newItem));
		});
		
		public async Task Remove(Guid id) => await Queue.Run(async () =>
		{
			// An unknown ID throws before any hook runs.
			if (!_Items.Value.TryFind(x => x.ID == id).HasValue(out var item)) throw new Exception($"{Name} with ID ({id}) does not exist.");
			await BeforeRemove(item);
			_Items.Update(x => x.Remove(item));
			await AfterRemove(item);
			_Removed.OnNext(item);
		});
		
		protected virtual Task BeforeAdd(Unique<T> item) => Task.CompletedTask;
		protected virtual Task AfterAdd(Unique<T> item) => Task.CompletedTask;
		protected virtual Task BeforeRemove(Unique<T> item) => Task.CompletedTask;
		protected virtual Task AfterRemove(Unique<T> item) => Task.CompletedTask;
	}
}

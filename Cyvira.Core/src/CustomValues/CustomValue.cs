/*
 * Base for named user values. The name lives in a signal so it can be renamed and observed, and
 * Changes starts from that name stream. Subclasses supply the current value and its change stream
 * through the two abstract members.
 */
using System;

using Cyvira.Core.Values;
using Cyvira.Core.Timing;
using System.Reactive;
using System.Reactive.Subjects;
using System.Reactive.Linq;
using Cyvira.Core.Util;

namespace Cyvira.Core.CustomValues
{
	public abstract class CustomValue : IChange
	{
		private readonly Signal<string> _Name;

		/// <summary>
		/// Subclasses that override this build on base.Changes and add their own streams with With.
		/// </summary>
		public virtual Changes Changes => new Changes().With(NameChanges);

		public string Name { get => _Name.Value; set => _Name.Value = value; }

		public IObservable<string> NameChanges => _Name.Values;

		public abstract UserValue ValueRaw { get; }

		public abstract IObservable<UserValue> ValueRawChanges { get; }

		public CustomValue(string name)
		{
			_Name = SignalUtil.Signal(name);
		}
	}
}

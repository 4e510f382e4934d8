/*
 * Stores a named bool as a ConstantCondition inside a signal, exposing it as ValueRaw and its
 * stream as ValueRawChanges. Each update builds a new ConstantCondition. Changes is inherited
 * unchanged, so it reports only name changes.
 */
using System;

using Cyvira.Core.Values;
using Cyvira.Core.Timing;

namespace Cyvira.Core.CustomValues
{
	public class CustomConditionVariable : CustomValue
	{
		private readonly Signal<ConstantCondition> _Value;

		public ConstantCondition Value => _Value.Value;

		public override UserValue ValueRaw => _Value.Value;

		public override IObservable<UserValue> ValueRawChanges => _Value.Values;

		public CustomConditionVariable(string name, bool initialValue) : base(name)
		{
			_Value = SignalUtil.Signal(new ConstantCondition(initialValue));
		}

		public void UpdateValue(bool value)
		{
			_Value.Value = new ConstantCondition(value);
		}

		/// <summary>
		/// For example, UpdateValue(x =&gt; !x) on a stored true produces a new ConstantCondition
		/// holding false.
		/// </summary>
		public void UpdateValue(Func<bool, bool> update)
		{
			_Value.Update(x => new ConstantCondition(update(x.ConstantValue)));
		}
	}
}

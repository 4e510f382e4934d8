/*
 * Wraps a named UserValue<bool> in a signal that the Value setter replaces. Changes adds this
 * value stream to the name stream from CustomValue, so a rename and a value replacement are both
 * reported.
 */
using System;

using Cyvira.Core.Values;
using Cyvira.Core.Timing;

namespace Cyvira.Core.CustomValues
{
	public class CustomCondition : CustomValue
	{
		private readonly Signal<UserValue<bool>> _Value;

		public override Changes Changes => base.Changes.With(ValueChanges);

		public UserValue<bool> Value { get => _Value.Value; set => _Value.Value = value; }

		public IObservable<UserValue<bool>> ValueChanges => _Value.Values;

		public override UserValue ValueRaw => Value;

		public override IObservable<UserValue> ValueRawChanges => ValueChanges;

		public CustomCondition(string name, UserValue<bool> value) : base(name)
		{
			_Value = SignalUtil.Signal(value);
		}
	}
}

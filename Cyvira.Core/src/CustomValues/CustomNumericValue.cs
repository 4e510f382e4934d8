/*
 * Wraps a named UserValue<double> in a signal that the Value setter replaces. Changes combines the
 * name stream from CustomValue with this value stream, so a rename and a value replacement are
 * both reported.
 */
using System;

using Cyvira.Core.Values;
using Cyvira.Core.Timing;

namespace Cyvira.Core.CustomValues
{
	public class CustomNumericValue : CustomValue
	{
		private readonly Signal<UserValue<double>> _Value;

		public override Changes Changes => base.Changes.With(ValueChanges);

		public UserValue<double> Value { get => _Value.Value; set => _Value.Value = value; }

		public IObservable<UserValue<double>> ValueChanges => _Value.Values;

		public override UserValue ValueRaw => Value;

		public override IObservable<UserValue> ValueRawChanges => ValueChanges;

		public CustomNumericValue(string name, UserValue<double> value) : base(name)
		{
			_Value = SignalUtil.Signal(value);
		}
	}
}

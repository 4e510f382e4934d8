/*
 * Stores a named double as a ConstantNumericValue inside a signal, exposing it as ValueRaw and its
 * stream as ValueRawChanges. Each update wraps the number anew. Changes is inherited, so it
 * reports only renames.
 */
using System;

using Cyvira.Core.Values;
using Cyvira.Core.Timing;

namespace Cyvira.Core.CustomValues
{
	public class CustomNumericVariable : CustomValue
	{
		private readonly Signal<ConstantNumericValue> _Value;

		public ConstantNumericValue Value => _Value.Value;

		public override UserValue ValueRaw => _Value.Value;

		public override IObservable<UserValue> ValueRawChanges => _Value.Values;

		public CustomNumericVariable(string name, double initialValue) : base(name)
		{
			_Value = SignalUtil.Signal(new ConstantNumericValue(initialValue));
		}

		public void UpdateValue(double value)
		{
			_Value.Value = new ConstantNumericValue(value);
		}

		/// <summary>
		/// For example, UpdateValue(x =&gt; x + 1) on 2.5 passes 2.5 to the function and stores a
		/// new ConstantNumericValue holding 3.5.
		/// </summary>
		public void UpdateValue(Func<double, double> update)
		{
			_Value.Update(x => new ConstantNumericValue(update(x.ConstantValue)));
		}
	}
}

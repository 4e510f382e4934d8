/*
 * Holds a named BASISDeviceReference, wrapped in ConstantBASISDeviceValue, inside a signal. Value
 * and ValueRaw read the current wrapper, and ValueRawChanges exposes the signal's stream of
 * wrappers. Both UpdateValue overloads store a new wrapper instead of changing the old one.
 * Changes is not overridden, so it carries only the name changes from CustomValue.
 */
using System;

using Cyvira.Core.Values;
using Cyvira.Core.References;
using Cyvira.Core.Timing;

namespace Cyvira.Core.CustomValues
{
	public class CustomBASISDeviceVariable : CustomValue
	{
		private readonly Signal<ConstantBASISDeviceValue> _Value;

		public ConstantBASISDeviceValue Value => _Value.Value;

		public override UserValue ValueRaw => _Value.Value;

		public override IObservable<UserValue> ValueRawChanges => _Value.Values;

		public CustomBASISDeviceVariable(string name, BASISDeviceReference initialValue) : base(name)
		{
			_Value = SignalUtil.Signal(new ConstantBASISDeviceValue(initialValue));
		}

		public void UpdateValue(BASISDeviceReference value)
		{
			_Value.Value = new ConstantBASISDeviceValue(value);
		}

		/// <summary>
		/// Unwraps the current reference, passes it to update, and stores a fresh wrapper around
		/// the result.
		/// </summary>
		public void UpdateValue(Func<BASISDeviceReference, BASISDeviceReference> update)
		{
			_Value.Update(x => new ConstantBASISDeviceValue(update(x.ConstantValue)));
		}
	}
}

/*
 * Keeps a named DeviceReference wrapped in ConstantDeviceValue within a signal, readable through
 * Value and ValueRaw and observable through ValueRawChanges. The overloads either replace the
 * reference outright or derive it from the current one. Only name changes reach Changes, because
 * it is not overridden here.
 */
using System;

using Cyvira.Core.Values;
using Cyvira.Core.References;
using Cyvira.Core.Timing;

namespace Cyvira.Core.CustomValues
{
	public class CustomDeviceVariable : CustomValue
	{
		private readonly Signal<ConstantDeviceValue> _Value;

		public ConstantDeviceValue Value => _Value.Value;

		public override UserValue ValueRaw => _Value.Value;

		public override IObservable<UserValue> ValueRawChanges => _Value.Values;

		public CustomDeviceVariable(string name, DeviceReference initialValue) : base(name)
		{
			_Value = SignalUtil.Signal(new ConstantDeviceValue(initialValue));
		}

		public void UpdateValue(DeviceReference value)
		{
			_Value.Value = new ConstantDeviceValue(value);
		}

		/// <summary>
		/// Reads the reference out of the current wrapper, applies update, and stores a freshly
		/// built wrapper.
		/// </summary>
		public void UpdateValue(Func<DeviceReference, DeviceReference> update)
		{
			_Value.Update(x => new ConstantDeviceValue(update(x.ConstantValue)));
		}
	}
}

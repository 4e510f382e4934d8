/*
 * Keeps a named CODADeviceReference as a ConstantCODADeviceValue in a signal, so it can be read
 * through Value or ValueRaw and watched through ValueRawChanges. Updates always swap in a new
 * wrapper. Because Changes is inherited unchanged, a value update is not reported through it, only
 * a rename.
 */
using System;

using Cyvira.Core.Values;
using Cyvira.Core.References;
using Cyvira.Core.Timing;

namespace Cyvira.Core.CustomValues
{
	public class CustomCODADeviceVariable : CustomValue
	{
		private readonly Signal<ConstantCODADeviceValue> _Value;

		public ConstantCODADeviceValue Value => _Value.Value;

		public override UserValue ValueRaw => _Value.Value;

		public override IObservable<UserValue> ValueRawChanges => _Value.Values;

		public CustomCODADeviceVariable(string name, CODADeviceReference initialValue) : base(name)
		{
			_Value = SignalUtil.Signal(new ConstantCODADeviceValue(initialValue));
		}

		public void UpdateValue(CODADeviceReference value)
		{
			_Value.Value = new ConstantCODADeviceValue(value);
		}

		/// <summary>
		/// The function receives the currently wrapped CODADeviceReference, and its result is
		/// wrapped again before being stored.
		/// </summary>
		public void UpdateValue(Func<CODADeviceReference, CODADeviceReference> update)
		{
			_Value.Update(x => new ConstantCODADeviceValue(update(x.ConstantValue)));
		}
	}
}

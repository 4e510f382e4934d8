/*
 * Provides the shared base for steps that target a single device: a horizontal panel whose first
 * element is a device picker that also accepts variables. A simple subclass turns the picked
 * device into an action through a function supplied at construction. Anything added to Panel later
 * appears to the right of the picker.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Cyvira.Core.Actions;
using Cyvira.Core.Actions.Devices;
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using Cyvira.Core.Util;
using Cyvira.Core.Values;

namespace FlowVision.Views.Nodes
{
	/// <summary>
	/// Base for steps aimed at one device: a horizontal panel that begins with a device picker
	/// which also offers device variables.
	/// </summary>
	public abstract class DeviceActionNode : ActionNode
	{
		protected readonly FlowVision.Model.AppManagerFV Manager;
		protected readonly StackPanel Panel;
		protected readonly DeviceParameterValueNode Device;

		public override FrameworkElement Element => Panel;

		public DeviceActionNode(int depth, FlowVision.Model.AppManagerFV manager, Option<DeviceAction> initial) : base(depth)
		{
			Manager = manager;
			Panel = new StackPanel { Orientation = Orientation.Horizontal };
			// Passing the FilterDevices method group binds the most derived override, so a
			// subclass narrows the picker's device list by overriding it; the base admits every
			// device.
			Device = new DeviceParameterValueNode(depth, manager, initial.Map(x => x.Device), "Device", FilterDevices, allowVariables: true);
			Panel.Children.Add(Device.Element);
		}

		protected virtual bool FilterDevices(IDevice device)
		{
			return true;
		}
	}

	public class SimpleDeviceActionNode : DeviceActionNode
	{
		/// <summary>
		/// Maps the picked device value to the concrete action, and is invoked on each UserAction
		/// call.
		/// </summary>
		private readonly Func<UserValue<DeviceReference>, UserAction> _UserAction;

		public SimpleDeviceActionNode(int depth, FlowVision.Model.AppManagerFV manager, Option<DeviceAction> initial, Func<UserValue<DeviceReference>, UserAction> userAction) : base(depth, manager, initial)
		{
			_UserAction = userAction;
		}

		public override UserAction UserAction()
		{
			return _UserAction(Device.UserValue());
		}
	}
}

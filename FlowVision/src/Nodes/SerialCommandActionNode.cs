using System.Windows;
using System.Windows.Controls;
using Cyvira.Core.Actions;
using Cyvira.Core.Actions.Devices;
using Cyvira.Core.References;
using Cyvira.Core.Util;
using Cyvira.Core.Values;
using Cyvira.WPF.Views.Nodes;

namespace FlowVision.Views.Nodes
{
	/// <summary>
	/// Device step that sends a raw command string to the chosen device.
	/// </summary>
	public class SerialCommandActionNode : DeviceActionNode
	{
		private readonly TextBox Command;

		/// <summary>
		/// The saved serial command is passed up as a plain DeviceAction so the base class can
		/// restore the selected device.
		/// </summary>
		public SerialCommandActionNode(int depth, FlowVision.Model.AppManagerFV manager, Option<SerialCommandAction> initial, string command) : base(depth, manager, initial.Map(x => x as DeviceAction))
		{
			Command = NodeManagerFV.HintTextBox("Command (without unit ID)");
			Command.Width = 400;
			initial.IfSome(x => Command.Text = x.Command);
			Panel.Children.Add(
				Command.Also(
					x =>
					{
						x.Margin = new Thickness(10, 0, 0, 0);
					})
			);
		}

		public override UserAction UserAction()
		{
			return SerialCommandAction();
		}

		/// <summary>
		/// The command text is passed on as typed; unlike the display steps, an empty command is
		/// not rejected here.
		/// </summary>
		public SerialCommandAction SerialCommandAction()
		{
			UserValue<DeviceReference> device = Device.UserValue();
			return new SerialCommandAction(device, Command.Text);
		}
	}
}

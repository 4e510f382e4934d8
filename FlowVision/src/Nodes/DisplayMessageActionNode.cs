/*
 * Edits a step that shows a fixed text message through a single hint text box 400 units wide,
 * prefilled from an existing action when one is given. Reading it back throws if the message is
 * null, empty or only whitespace.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Cyvira.Core.Actions;
using Cyvira.Core.Util;

namespace FlowVision.Views.Nodes
{
	public class DisplayMessageActionNode : ActionNode
	{
		private readonly TextBox Message;

		public override FrameworkElement Element => Message;

		public DisplayMessageActionNode(int depth, Option<DisplayMessageAction> initial) : base(depth)
		{
			Message = NodeManagerFV.HintTextBox("Message");
			Message.Width = 400;
			initial.IfSome(x => Message.Text = x.Message);
		}

		public override UserAction UserAction()
		{
			return DisplayMessageAction();
		}

		public DisplayMessageAction DisplayMessageAction()
		{
			string message = Message.Text;
			if(string.IsNullOrWhiteSpace(message))
			{
				throw new Exception("Must specify Message.");
			}

			return new DisplayMessageAction(message);
		}
	}
}

/*
 * Edits a display-message action in one text box, filled from a saved action when given and turned
 * back into an action only when the text holds something besides whitespace.
 */
using Cyvira.Core.Actions;
using Cyvira.Core.Util;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Cyvira.WPF.Views.Nodes
{
    public class DisplayMessageActionNode : ActionNode
    {
        public override FrameworkElement Element { get { return Message; } }
        private readonly TextBox Message;

        public DisplayMessageActionNode(int depth, Option<DisplayMessageAction> initial) : base(depth)
        {
            Message = NodeManager.HintTextBox("Message");
            Message.Width = 400;

            initial.IfSome(x =>
            {
                Message.Text = x.Message;
            });
        }

        public override UserAction UserAction()
        {
            return DisplayMessageAction();
        }
        public DisplayMessageAction DisplayMessageAction()
        {
            string message = Message.Text;
            // Null, empty or whitespace-only text throws; valid text is passed on exactly as
            // typed, surrounding spaces included.
            if (string.IsNullOrWhiteSpace(message))
                throw new Exception("Must specify Message.");

            return new DisplayMessageAction(message);
        }
    }
}

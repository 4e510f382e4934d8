/*
 * Editor node for a RunScriptAction. A combo box lists the scripts from the script manager's
 * change stream. The chosen script's ID becomes a ScriptReference that looks the script up through
 * the manager.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using Cyvira.Core.Actions;
using Cyvira.Core.References;
using Cyvira.Core.Scripts;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using Cyvira.WPF.Util;

namespace FlowVision.Views.Nodes
{
    public class RunScriptActionNode : ActionNode
    {
        private readonly ComboBox Script;
        private readonly AppManagerWPF Manager;

        public override FrameworkElement Element => Script;

        public RunScriptActionNode(
            int depth,
            AppManagerWPF manager,
            Option<RunScriptAction> initial
        ) : base(depth)
        {
            Manager = manager;

            Script = NodeManagerFV.HintComboBox("Script");

            // The initial script is selected only on the first emission, because the list is empty
            // before then; later list changes keep whatever the user has chosen.
            var first = true;
            Manager.ScriptManager.ScriptsChanges
                .ObserveOnWPF()
                .Subscribe(scripts =>
                {
                    Script.SetItemsSource(scripts.Select(x => ObjectUtil.Named(x.ID, x.Value.Name)));

                    if (!first) return;

                    initial.IfSome(x => Script.SelectedValue = x.Script.ID);
                    first = false;
                })
                .DisposeOnWindowClose(Element);
        }

        public override UserAction UserAction() => ApplyScriptAction();

        public RunScriptAction ApplyScriptAction()
        {
            // Throws when no script is selected, so an unfinished node cannot produce an action.
            if (Script.SelectedValue is not Guid id)
                throw new Exception("Must select Script.");

            var scriptManager = Manager.ScriptManager;

            return new RunScriptAction(new ScriptReference(id, x => ResolveReference(scriptManager, x)));
        }

        /// <summary>
        /// Returns None when no script with this ID is in the manager's current list.
        /// </summary>
        private static Option<Script> ResolveReference(ScriptManager scriptManager, Guid id) =>
            scriptManager.Scripts
                .TryFind(unique => unique.ID == id)
                .Map(x => x.Value);
    }
}

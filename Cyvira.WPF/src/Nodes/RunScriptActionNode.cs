/*
 * Edits a run-script action through a combo box of the script manager's scripts, keyed by ID and
 * shown by name. The list refreshes on the WPF thread at each emission of ScriptsChanges, and the
 * subscription is disposed when the window closes. The built action holds a ScriptReference that
 * looks the ID up in the script manager when it is resolved.
 */
namespace Cyvira.WPF.Views.Nodes {

    using Cyvira.Core.Actions;
    using Cyvira.Core.References;
    using Cyvira.Core.Scripts;
    using Cyvira.Core.Services;
    using Cyvira.Core.Util;
    using Cyvira.WPF.Util;

    using System;
    using System.Collections.Immutable;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;

    using static Cyvira.Core.Util.EnumerableUtil;
    using static Cyvira.Core.Util.ObjectUtil;
    using static Cyvira.Core.Util.Option;
    using static Cyvira.WPF.Util.WPFUtil;

    public class RunScriptActionNode : ActionNode {
        private readonly ComboBox Script;
        private readonly AppManagerWPF Manager;

        public override FrameworkElement Element => this.Script;

        public RunScriptActionNode(Int32 depth, AppManagerWPF manager, Option<RunScriptAction> initial) : base(depth) {
            this.Manager = manager;

            this.Script = NodeManager.HintComboBox("Script");

            // The initial script is selected only on the first emission, so later refreshes of the
            // list do not reapply the saved selection.
            var first = true;
            this.Manager.ScriptManager.ScriptsChanges.ObserveOnWPF().Subscribe(scripts => {
                this.Script.SetItemsSource(scripts.Select(x => x.ID.Named(x.Value.Name)));

                if (first) {
                    initial.IfSome(x => this.Script.SelectedValue = x.Script.ID);
                    first = false;
                }
            }).DisposeOnWindowClose(this.Element);

        }

        public override UserAction UserAction() => this.ApplyScriptAction();

        public RunScriptAction ApplyScriptAction() {
            // The selected value is the script's Guid; if nothing is selected, building throws.
            var id = this.Script.SelectedValue is Guid guid ? guid : throw new Exception("Must select Script.");
            var scriptManager = this.Manager.ScriptManager;
            return new RunScriptAction(new ScriptReference(id, x => ResolveReference(scriptManager, x)));
        }

        /// <summary>
        /// This returns none when no script currently has the given ID.
        /// </summary>
        private static Option<Script> ResolveReference(ScriptManager scriptManager, Guid id) => scriptManager.Scripts.TryFind(unique => unique.ID == id).Map(x => x.Value);

    }

}

/*
 * Replaces the gas targets of a mix module with a given list and reports them one per line. Run
 * requires the module reference, pushes the progress, then awaits Mix.GasTargets with the whole
 * list. The progress renders each target by its kind: controlled to a percentage, grouped into
 * another gas, or only tracked.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Collections.Immutable;
using Cyvira.Core.Data.GasMixing;
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using Cyvira.Core.Util;
using Newtonsoft.Json.Linq;
using Environment = System.Environment;

namespace Cyvira.Core.Actions.GasMixing
{
    /// <summary>
    /// Sets the gas targets a <see cref="MixModule"/>.
    /// </summary>
    public class SetMixGasTargetsAction : MixModuleAction
    {
        #region Properties
        /// <summary>
        /// The list goes through Structural() before entering the tuple, both in this action and in
        /// its progress.
        /// </summary>
        public override object Structure => (base.Structure, GasTargets.Structural());

        public ImmutableList<GasTarget> GasTargets { get; }
        #endregion

        #region Constructors
        public SetMixGasTargetsAction(MixModuleReference mixModule, ImmutableList<GasTarget> gasTargets) : base(mixModule)
        {
            GasTargets = gasTargets;
        }
        #endregion

        public override ActionSession Run(CancellationToken token) => new ActionSession(async progress =>
        {
            var mixModule = MixModule.Require();
            progress.OnNext(new SetMixGasTargetsActionProgress(mixModule, GasTargets));
            await mixModule.Mix.GasTargets.Run(GasTargets);
        });
    }

    /// <summary>
    /// The progress of running a <see cref="SetMixGasTargetsAction"/>.
    /// </summary>
    public class SetMixGasTargetsActionProgress : MixModuleActionProgress
    {
        #region Properties
        /// <summary>
        /// The header is prepended and every entry is joined with a newline plus four spaces. Two
        /// targets therefore give the header line followed by each target on its own line, indented
        /// four spaces. An empty list yields just the header.
        /// </summary>
        public override string Message => string.Join(Environment.NewLine + new string(' ', 4), GasTargets.Select(GasTargetMessage).Prepend("Setting Gas Targets to:"));

        public override object Structure => (base.Structure, GasTargets.Structural());

        public ImmutableList<GasTarget> GasTargets { get; }
        #endregion

        #region Constructors
        public SetMixGasTargetsActionProgress(MixModule mixModule, ImmutableList<GasTarget> gasTargets) : base(mixModule)
        {
            GasTargets = gasTargets;
        }
        #endregion

        private static string GasTargetMessage(GasTarget target)
        {
            switch(target)
            {
                case ControlGasTarget c:
                    // The stored PPB value is converted with PPBToPercent before formatting.
                    return "Control " + c.Gas.Name + " to " + c.PPB.PPBToPercent().ToStringFull(0) + "%";
                case GroupGasTarget g:
                    return "Group " + g.Gas.Name + " into " + g.GroupGas.Name;
                case TrackGasTarget t:
                    return "Only track " + t.Gas.Name;
                default:
                    // Any other GasTarget subtype throws when Message is read.
                    throw new Exception($"Unexpected Gas Target ({target.GetType().Name}).");
            }
        }
    }
}

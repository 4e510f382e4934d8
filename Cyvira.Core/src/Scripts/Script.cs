/*
 * Keeps a script's name and its ordered action list in signals, and exposes both change streams
 * through one combined Changes. Run returns a session that does no work until it is subscribed. It
 * then runs each action in list order, forwarding that action's progress to the session observer.
 * Each action's progress stream is passed through SubscribeAwait before the next action starts.
 */
using System;
using System.Collections.Immutable;
using System.Threading;
using Cyvira.Core.Actions;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;
using static System.Reactive.Linq.Observable;

namespace Cyvira.Core.Scripts;

public class Script : IChange
{
    private readonly Signal<string> _Name;
    private readonly Signal<ImmutableList<UserAction>> _Actions;

    public Changes Changes => new Changes()
        .With(NameChanges)
        .With(ActionsChanges);

    public string Name
    {
        get => _Name.Value;
        set => _Name.Value = value;
    }

    public IObservable<string> NameChanges => _Name.Values;

    public ImmutableList<UserAction> Actions
    {
        get => _Actions.Value;
        set => _Actions.Value = value;
    }

    public IObservable<ImmutableList<UserAction>> ActionsChanges => _Actions.Values;

    public Script(string name, ImmutableList<UserAction> actions)
    {
        _Name = name.Signal();
        _Actions = actions.Signal();
    }

    public ScriptSession Run(CancellationToken token) =>
        new(async progress =>
        {
            // Actions is read only when the session body executes. Edits made between Run and
            // subscription therefore apply, and every subscription starts a fresh pass over the
            // list.
            foreach (var action in Actions)
            {
                await action
                    .Run(token)
                    .Session
                    .SubscribeAwait(progress.OnNext);
            }
        });
}

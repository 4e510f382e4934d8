/*
 * Turns an async body into a cold observable. Each subscription runs the body again with that
 * subscriber as its progress observer, and the stream ends when the body's task ends.
 */
using System;
using System.Threading.Tasks;
using Cyvira.Core.Actions;
using static System.Reactive.Linq.Observable;

namespace Cyvira.Core.Scripts;

public class ScriptSession
{
    public IObservable<ActionProgress> Session { get; }

    public ScriptSession(
        Func<IObserver<ActionProgress>, Task> body
    )
    {
        Session = Create<ActionProgress>(async observer => { await body(observer); });
    }
}

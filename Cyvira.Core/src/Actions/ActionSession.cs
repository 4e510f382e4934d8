/*
 * Wraps an async body as a cold observable of progress. Each subscription runs the body again, and
 * Rx completes or errors the stream when the body's task ends.
 */
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;


namespace Cyvira.Core.Actions
{
    public class ActionSession
    {
        public IObservable<ActionProgress> Session { get; }

        public ActionSession(Func<IObserver<ActionProgress>, Task> body)
        {
            Session = Observable.Create<ActionProgress>(async observer => await body(observer));
        }
    }
}

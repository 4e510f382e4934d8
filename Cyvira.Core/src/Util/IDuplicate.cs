/*
 * Declares types that expose an OnDuplicate observable of Unit.
 */
using System;
using System.Reactive;

namespace Cyvira.Core.Util
{

    public interface IDuplicate
    {
        IObservable<Unit> OnDuplicate { get; }
    }

}

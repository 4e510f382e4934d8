/*
 * Declares closable objects with a Closed signal, a locked force-close flag and a Close method
 * that returns bool.
 */
using System;
using System.Reactive;

namespace Cyvira.Core.Util
{

    public interface IClose
    {
        IObservable<Unit> Closed { get; }
        Locked<bool> ForceClose { get; }
        bool Close();
    }

}

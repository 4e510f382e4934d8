/*
 * Turns actions of zero to three arguments into functions that call them and return Unit.Default,
 * so an action can go where a value-returning Func is expected.
 */
using System;
using System.Reactive;

namespace Cyvira.Core.Util
{
    public static class FuncUtil
    {
        public static Func<Unit> From(Action source) => () =>
        {
            source();
            return Unit.Default;
        };

        public static Func<A, Unit> From<A>(Action<A> source) => a =>
        {
            source(a);
            return Unit.Default;
        };

        public static Func<A, B, Unit> From<A, B>(Action<A, B> source) => (a, b) =>
        {
            source(a, b);
            return Unit.Default;
        };

        public static Func<A, B, C, Unit> From<A, B, C>(Action<A, B, C> source) => (a, b, c) =>
        {
            source(a, b, c);
            return Unit.Default;
        };
    }
}

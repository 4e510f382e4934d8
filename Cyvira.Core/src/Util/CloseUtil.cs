/*
 * Disposes source the first time close emits on its Closed stream; later emissions are ignored.
 */
using System;
using System.Linq;
using System.Reactive.Linq;

namespace Cyvira.Core.Util
{
    public static class CloseUtil
    {
        public static void DisposeOnClose(this IDisposable source, IClose close)
        {
            close.Closed.FirstAsync().Subscribe(_ => source.Dispose());
        }
    }
}

/*
 * Pairs a ComposerGas with a Remove command built from a callback the owner supplies.
 */
using System;

using Cyvira.Core.Data;

namespace FlowVision.ViewModels
{
    public class ComposerGasViewModel
    {
        private readonly Action<object> _remove;

        public ComposerGas Gas { get; }
        public RelayCommand Remove { get; }

        public ComposerGasViewModel(ComposerGas gas, Action<object> remove)
        {
            Gas = gas;

            _remove = remove;
            // The removal logic stays with the caller; this only wraps it as a command.
            Remove = new RelayCommand(_remove);
        }
    }
}

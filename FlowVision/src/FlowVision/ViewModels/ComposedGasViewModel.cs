/*
 * Pairs a ComposedGas with a Remove command built from a callback the owner supplies.
 */
using System;

using Cyvira.Core.Data;


namespace FlowVision.ViewModels
{
    public class ComposedGasViewModel
    {
        private readonly Action<object> _remove;

        public ComposedGas Gas { get; }
        public RelayCommand Remove { get; }

        public ComposedGasViewModel(ComposedGas gas, Action<object> remove)
        {
            Gas = gas;

            _remove = remove;
            // The removal logic stays with the caller; this only wraps it as a command.
            Remove = new RelayCommand(_remove);
        }
    }
}

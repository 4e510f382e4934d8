/*
 * Holds three settings (two flags and an optional fluid name), each kept in a Signal that its
 * property reads and writes through Value and exposes as an observable through Values; Changes
 * gathers the three observables into one Changes object.
 */
using System;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;

namespace Cyvira.Core.Commands.CODA {
  public class Config : IChange {
    private readonly Signal<bool> _SaveSetpointToMemory;
    private readonly Signal<bool> _SaveControlGainsToMemory;
    private readonly Signal<Option<string>> _SelectedFluid;

    /// <summary>
    /// Built anew on each read, so every access returns a fresh Changes combining the same three
    /// streams.
    /// </summary>
    public Changes Changes =>
      new Changes()
        .With(SaveSetpointToMemoryChanges)
        .With(SaveControlGainsToMemoryChanges)
        .With(SelectedFluidChanges);

    /// <summary>
    /// Both flags start false, and no fluid is selected until SelectedFluid is set.
    /// </summary>
    public Config() {
      _SaveControlGainsToMemory = false.Signal();
      _SaveSetpointToMemory = false.Signal();
      _SelectedFluid = Option<string>.None.Signal();
    }

    public bool SaveSetpointToMemory {
      get => _SaveSetpointToMemory.Value;
      set => _SaveSetpointToMemory.Value = value;
    }

    public IObservable<bool> SaveSetpointToMemoryChanges => _SaveSetpointToMemory.Values;

    public bool SaveControlGainsToMemory {
      get => _SaveControlGainsToMemory.Value;
      set => _SaveControlGainsToMemory.Value = value;
    }

    public IObservable<bool> SaveControlGainsToMemoryChanges => _SaveControlGainsToMemory.Values;

    public Option<string> SelectedFluid {
      get => _SelectedFluid.Value;
      set => _SelectedFluid.Value = value;
    }

    public IObservable<Option<string>> SelectedFluidChanges => _SelectedFluid.Values;
  }
}

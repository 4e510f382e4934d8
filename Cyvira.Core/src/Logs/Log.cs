/*
 * Runs a named log on a repeating timer and publishes how each run went. A Looper calls Run at the
 * configured rate. Each pass reports LogSuccess or LogError on Status, and repeated failures slow
 * the loop down. Run goes through the queue, stamps the first-run time, and then calls the
 * subclass's RunCore. On the first batch it first registers every device statistic that the
 * entries reference. Stop clears the first-run stamp, so the next Start stamps it again.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Reactive.Concurrency;
using Cyvira.Core.Data;
using Cyvira.Core.Values.Devices;
using Cyvira.Core.References;
using Cyvira.Core.Serialization;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using Cyvira.Core.Timing;
using NLog;

#nullable enable

namespace Cyvira.Core.Logs
{
  public abstract class Log : IChange
  {
    public IObservable<LogStatus> Status { get => _Status.AsObservable(); }
    public IObservable<LogEntriesStatus> EntriesStatus { get => _EntriesStatus.AsObservable(); }
    public IObservable<LogMigration> Migration { get => _Migration.AsObservable(); }
    /// <summary>
    /// The custom date format, the elapsed-column flag and the first-run timestamp are not part of
    /// this combined change set; only name, rate, entries and the looper's own changes are.
    /// </summary>
    public virtual Changes Changes { // do not make interface member or have a setter (do not allow inheritors to manipulate changes)
      get => new Changes()
        .With(this.NameChanges)
        .With(this.RateChanges)
        .With(this.EntriesChanges)
        .With(this.Looper.Changes.All());
    }

    public bool Enabled { get => Looper.Running; }

    readonly Signal<string> _Name;
    public string Name { get => _Name.Value; set => _Name.Value = value; }
    public IObservable<string> NameChanges { get => _Name.Values; }

    readonly Signal<TimeSpan> _Rate;
    /// <summary>
    /// The value is also pushed into the Looper, so the loop period follows the setting; writing
    /// only the signal would leave the timing unchanged.
    /// </summary>
    public TimeSpan Rate { get => _Rate.Value; set { _Rate.Value = value; Looper.Rate = value; } }
    public IObservable<TimeSpan> RateChanges { get => _Rate.Values; }

    readonly Signal<string> _CustomDateTimeFormat;
    public string CustomDateTimeFormat { get => _CustomDateTimeFormat.Value; set => _CustomDateTimeFormat.Value = value; }
    public IObservable<string> CustomDateTimeFormatChanges { get => _CustomDateTimeFormat.Values; }

    readonly Signal<bool> _AppendElapsedTimeColumn;
    public bool AppendElapsedTimeColumn { get => _AppendElapsedTimeColumn.Value; set => _AppendElapsedTimeColumn.Value = value; }
    public IObservable<bool> AppendElapsedTimeColumnChanges { get => _AppendElapsedTimeColumn.Values; }

    readonly Signal<DateTime?> _FirstRunTimestamp;
    public DateTime? FirstRunTimestamp { get => _FirstRunTimestamp.Value; set => _FirstRunTimestamp.Value = value; }
    public IObservable<DateTime?> FirstRunTimestampChanges { get => _FirstRunTimestamp.Values; }

    readonly Signal<ImmutableList<LogEntry>> _Entries;
    public ImmutableList<LogEntry> Entries { get => _Entries.Value; set => _Entries.Value = value; }
    public IObservable<ImmutableList<LogEntry>> EntriesChanges { get => _Entries.Values; }

    /// <summary>
    /// Status and EntriesStatus replay their latest value to new subscribers, while Migration only
    /// delivers events raised after subscribing.
    /// </summary>
    protected readonly ReplaySubject<LogStatus> _Status = new ReplaySubject<LogStatus>(1);
    protected readonly ReplaySubject<LogEntriesStatus> _EntriesStatus = new ReplaySubject<LogEntriesStatus>(1);
    protected readonly Subject<LogMigration> _Migration = new Subject<LogMigration>();

    readonly AsyncQueue Queue = new AsyncQueue();

    readonly Looper Looper;

    public Log(
      string name,
      TimeSpan rate,
      ImmutableList<LogEntry> entries,
      string? customDateTimeFormat = null,
      bool appendElapsedTimeColumn = false
    )
    {
      _Name = SignalUtil.Signal(name);
      _Rate = SignalUtil.Signal(rate);
      _Entries = SignalUtil.Signal(entries);
      _FirstRunTimestamp = new Signal<DateTime?>(null);
      // A null, empty or whitespace-only format is stored as an empty string, so the signal never
      // holds null.
      _CustomDateTimeFormat = SignalUtil.Signal(!string.IsNullOrWhiteSpace(customDateTimeFormat) ? customDateTimeFormat! : string.Empty);
      _AppendElapsedTimeColumn = SignalUtil.Signal(appendElapsedTimeColumn);

      // Counts consecutive failed passes; the closure keeps it across loop iterations, and any
      // successful pass resets it to zero.
      int errors = 0;
      Looper = new Looper(async _ =>
      {
        try
        {
          await Run();
          _Status.OnNext(new LogSuccess(this));
          errors = 0;
        }
        catch (Exception ex)
        {
          _Status.OnNext(new LogError(this, ex));
          // The first five consecutive failures retry without pause; the sixth and every later one
          // waits one second first, so a persistently failing log stops spinning at full rate.
          if (++errors > 5) await Task.Delay(1000);
        }
      }, rate);
    }

    /// <summary>
    /// Subclasses do the actual logging here; the timestamp passed in is read just before each
    /// call.
    /// </summary>
    protected abstract Task RunCore(DateTime now);


    /// <summary>
    /// Callable directly as well as from the loop; both paths go through the same queue.
    /// </summary>
    public async Task Run()
    {
      await Queue.Run(async () =>
      {
        // set first run time if this is the first run
        var nextFirstRunTimestamp = FirstRunTimestamp ?? DateTime.Now;
        if (FirstRunTimestamp is null) FirstRunTimestamp = nextFirstRunTimestamp;

        // if this is the first run after clearing the logs, then be sure to
        // add _all_ of the statistics from _all_ the devices (the user might
        // have selected additional statistics since logging last started)
        if (!BatchedMeasurements.HasAny)
        {
          // Walks each entry's value tree depth first, picks out every StatisticValue node and
          // resolves their devices concurrently.
          var dataSources = await Task.WhenAll(Entries
            .SelectMany(x => x.Value
              .GetTreeDFS(out _)
              .OfType<StatisticValue>()
              .Select(async x =>
              {
                var device = await x.Device.GetValue();
                return (device, new MeasurementInfo(x.Statistic, x.Unit));
              })
            )
          );
          // Pairs are de-duplicated on device and statistic, so a statistic used by several
          // entries is registered once; the unit is not part of the key, so the first pair's unit
          // is the one kept.
          await BatchedMeasurements.Add(dataSources.DistinctBy(x => (x.device, x.Item2.Statistic)).ToImmutableList(), async () => await TaskUtil.ToUnit(RunCore(DateTime.Now)));
        }
        else
        {
          await RunCore(DateTime.Now);
        }
      });
    }

    public void Start()
    {
      Looper.Start();
    }
    public async Task Stop()
    {
      await Looper.Stop();
      // Cleared after the loop has stopped, so a later Start begins a fresh elapsed-time baseline.
      FirstRunTimestamp = null;
    }
  }
}

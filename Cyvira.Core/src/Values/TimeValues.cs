/*
 * Leaf numeric values that read one part of the local clock each time they are evaluated. Each
 * class reads DateTime.Now on its own, so values in one expression may come from slightly
 * different instants.
 */
using System;
using System.Reactive;
using System.Threading.Tasks;

namespace Cyvira.Core.Values;

public class YearValue : LeafUserValue<double>
{
    /// <summary>
    /// Unit.Default from System.Reactive makes every instance of a class structurally alike, since
    /// these values have no settings.
    /// </summary>
    public override object Structure => Unit.Default;

    protected override Task<double> GetValueCore()
    {
        return Task.FromResult<double>(DateTime.Now.Year);
    }
}

public class MonthValue : LeafUserValue<double>
{
    public override object Structure => Unit.Default;

    protected override Task<double> GetValueCore()
    {
        return Task.FromResult<double>(DateTime.Now.Month);
    }
}

public class DayOfMonthValue : LeafUserValue<double>
{
    public override object Structure => Unit.Default;

    protected override Task<double> GetValueCore()
    {
        return Task.FromResult<double>(DateTime.Now.Day);
    }
}

public class DayOfWeekValue : LeafUserValue<double>
{
    public override object Structure => Unit.Default;

    protected override Task<double> GetValueCore()
    {
        // Uses the mapping below rather than the DayOfWeek integer, in which Sunday is 0.
        return Task.FromResult<double>(ToInt(DateTime.Now.DayOfWeek));
    }

    /// <summary>
    /// Numbers days Monday 1 through Sunday 7. For example, Sunday gives 7, not 0.
    /// </summary>
    private static int ToInt(DayOfWeek dayOfWeek) =>
        dayOfWeek switch
        {
            DayOfWeek.Monday => 1,
            DayOfWeek.Tuesday => 2,
            DayOfWeek.Wednesday => 3,
            DayOfWeek.Thursday => 4,
            DayOfWeek.Friday => 5,
            DayOfWeek.Saturday => 6,
            DayOfWeek.Sunday => 7,
            _ => throw new Exception($"Unexpected day of week ({dayOfWeek})."),
        };
}

public class HourValue : LeafUserValue<double>
{
    public override object Structure => Unit.Default;

    protected override Task<double> GetValueCore()
    {
        return Task.FromResult<double>(DateTime.Now.Hour);
    }
}

public class MinuteValue : LeafUserValue<double>
{
    public override object Structure => Unit.Default;

    protected override Task<double> GetValueCore()
    {
        return Task.FromResult<double>(DateTime.Now.Minute);
    }
}

public class SecondValue : LeafUserValue<double>
{
    public override object Structure => Unit.Default;

    protected override Task<double> GetValueCore()
    {
        // Keeps the fraction of a second, unlike the other classes. Ticks since day one, divided
        // into seconds, taken mod 60 gives the position within the current minute, so 12:00:07.25
        // yields 7.25.
        return Task.FromResult<double>(DateTime.Now.Ticks / (double)TimeSpan.TicksPerSecond % 60);
    }
}

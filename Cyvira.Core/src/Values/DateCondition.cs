/*
 * True while the local calendar date equals the stored date. The constructor drops the time of
 * day, so only the date parts are compared.
 */
using System;
using System.Threading.Tasks;
using Cyvira.Core.Util;

namespace Cyvira.Core.Values;

public class DateCondition : LeafUserValue<bool>
{
    public DateTime Date { get; }
    public override object Structure => Date;

    public DateCondition(DateTime date)
    {
        Date = date.Date;
    }

    protected override async Task<bool> GetValueCore() => await TaskUtil.From(() => DateTime.Now.Date == Date);
}

/*
 * Lists measurement statuses, with Unknown as zero and therefore the default value.
 */
namespace Cyvira.Core.Data
{

    public enum MeasurementStatus
    {
        Unknown = 0,
        Measuring = 1,
        Completed = 2,
        Aborted = 3,
    }

}

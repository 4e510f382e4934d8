/*
 * Lists calibration message severities; Warning is zero, so default(CalStatus) is Warning, not
 * Info.
 */
namespace Cyvira.Core.Data.Calibration
{
    public enum CalStatus
    {
        Warning = 0,
        Error = 1,
        Info = 2,
    }
}

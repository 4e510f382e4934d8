/*
 * Lists the two tolerance modes, Add and Max, numbered zero and one.
 */
namespace Cyvira.Core.Data.Calibration
{
    public enum ToleranceMode
    {
        Add = 0,
        Max = 1
    }
}

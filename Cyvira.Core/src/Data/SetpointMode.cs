/*
 * Lists setpoint modes: positive, negative or bidirectional, with Positive as zero.
 */
namespace Cyvira.Core.Data
{

    public enum SetpointMode
    {
        Positive = 0,
        Negative = 1,
        Bidirectional = 2,
    }

}

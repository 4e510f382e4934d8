/*
 * Lists setpoint sources, with NoSetpoint as a distinct value of three.
 */
namespace Cyvira.Core.Data
{

    public enum SetpointSource
    {
        Analog = 0,
        Digital = 1,
        FrontPanel = 2,
        NoSetpoint = 3,
    }

}

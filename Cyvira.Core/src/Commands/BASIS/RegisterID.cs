namespace Cyvira.Core.Commands.BASIS
{
    /// <summary>
    /// BASIS holding-register addresses used by the command groups (values in constants notes).
    /// </summary>
    public static class RegisterID
    {
        public const int COMMAND_SETPOINT_SOURCE = 516;
        public const int FROZEN_VALVE_FLAG = 517;
        public const int VALVE_DRIVE_CURRENT_SETPOINT = 518;
        public const int P_GAIN = 519;
        public const int I_GAIN = 520;
        public const int VALVE_DRIVE_OFFSET = 521;
        public const int TOTALIZER_BATCH = 522;
        public const int TOTALIZER_LIMIT_MODE = 524;
        public const int TOTALIZER_RESET = 525;
        public const int VALVE_DRIVE_BY_CURRENT = 526;
    }
}

/*
 * Holds the speed mode, the algorithm and a goal time in milliseconds. The int constructor casts
 * raw numbers to the SpeedMode and Algorithm enums and forwards to the typed constructor.
 */
namespace Cyvira.Core.Data.ControlOptimization
{
    /// <summary>
    /// Stores the device settings to use for a DeviceController during a ResponseAnalysis.
    /// </summary>
    public class RunConfig
    {
        /// <summary>
        /// The casts accept any int, including values with no named enum member.
        /// </summary>
        public RunConfig(int speedMode = 0x03,
                         int algorithm = 0,
                         int goalTime = 0) :
            this((SpeedMode) speedMode,
                 (Algorithm) algorithm,
                 goalTime)
        {
        }
        public RunConfig(SpeedMode mode = SpeedMode.ResponseSpeed,
                        Algorithm algo = Algorithm.Automatic,
                        int goalTime = 0)
        {
            SpeedMode = mode;
            Algorithm = algo;
            GoalTimeMsec = goalTime;
        }
        public SpeedMode SpeedMode { get; }
        public Algorithm Algorithm { get; }
        public int GoalTimeMsec { get; }
    }
}

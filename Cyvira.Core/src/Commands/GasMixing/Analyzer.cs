/*
 * Reads the gas analyzer configuration by sending one fixed query and parsing its text reply. The
 * reply must hold the device's own ID, matched case-insensitively, followed by three integer
 * tokens that become mode, gas number and range.
 */
using System;
using Cyvira.Core.Data;
using Cyvira.Core.Data.GasMixing;
using Cyvira.Core.Devices;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;
using Sprache;

using static Cyvira.Core.Data.FeatureProperties;
using static Cyvira.Core.Util.ParseUtil;

namespace Cyvira.Core.Commands.GasMixing
{
    public class Analyzer
    {
        private readonly Device Device;

        #region Read Queries

        public Query<AnalyzerConfig> Configuration { get; }

        #endregion

        public Analyzer(Device device)
        {
            Device = device;

            #region Read Queries

            Configuration = new Query<AnalyzerConfig>(async () =>
            {
                const string command = "MXAC";

                // Sprache's Parse throws if the reply doesn't start with this device's ID or lacks
                // the three integers; the matched ID is discarded.
                var parser = from _deviceID in ParseUtil.VisibleToken(Parse.IgnoreCase(Device.DeviceID))
                    from mode in ParseUtil.VisibleToken(Int)
                    from gasNumber in ParseUtil.VisibleToken(Int)
                    from range in ParseUtil.VisibleToken(Int)
                    select new AnalyzerConfig(mode, gasNumber, range);

                var result = await Device.Transact(command);
                return parser.Parse(result);
            });

            #endregion
        }
    }
}

/*
 * Builds the BASIS data frame queries for a BASISDevice, choosing registers, layout and transport
 * by whether the reported firmware version is at least 2.8.0. ReadInfo fixes the frame layout, and
 * on newer firmware also switches the device to protocol 2 through ProtocolVersion. Read then
 * fetches the raw frame text and parses it against that layout. Layout lists are built once per
 * instance and kept in private fields.
 */
using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;
using System;
using System.Collections.Immutable;
using System.Threading.Tasks;

namespace Cyvira.Core.Commands.BASIS
{
    public class DataFrame : IDataFrame, ICommandGroup
    {
        public Query<Cyvira.Core.Data.DataFrame> Read { get; }
        public Query<DataFrameInfo> ReadInfo { get; }
        public Query<DataFrameFormat> ReadFormat { get; }
        public Query<int> ReadFormatDecimals { get; }
        public OptionInputQuery<int, int> ProtocolVersion { get; }

        private readonly BASISDevice Device;

        public DataFrame(BASISDevice device)
        {
            Device = device;

            // Firmware older than 2.8.0 gets a fixed 2 without a device read; newer firmware reads
            // register 33531.
            ReadFormatDecimals = new Query<int>(async () =>
            {
                var isCompatible = (await Device.ManufactureInfo.Read.ResultOrRun())
                    .Version.AtLeast(2, 8, 0);

                if (!isCompatible)
                    return 2;

                return await Device.ReadInteger(33531);
            });

            // With a value, register 56 is written first (0 for version 2, 1 for any other value)
            // and then read back, so the result reflects what the device holds. Example: Run(2)
            // writes 0 and returns 2 once 0 reads back; Run(3) writes 1 and returns 1. Older
            // firmware skips the device entirely and reports 1.
            ProtocolVersion = new OptionInputQuery<int, int>(async (version) =>
            {
                var isCompatible = (await Device.ManufactureInfo.Read.ResultOrRun())
                    .Version.AtLeast(2, 8, 0);

                if (!isCompatible)
                    return 1;

                if (version.HasValue(out int value))
                    await Device.Write(56, value == 2 ? 0 : 1);

                var protocolRegister = await Device.ReadInteger(56);

                return protocolRegister == 0
                    ? 2
                    : 1;
            });

            // Statistic 5's default unit serves both mass-flow columns. On 2.8.0+ the total unit
            // is taken from statistic 9, and protocol 2 is set before the expanded layout is
            // returned.
            ReadInfo = new Query<DataFrameInfo>(async () =>
            {
                var massUnit = await Device.Measurement.ReadDefaultUnit.ResultOrRun(
                    FeatureProperties.Statistics.Find(5));

                if ((await Device.ManufactureInfo.Read.ResultOrRun())
                    .Version.AtLeast(2, 8, 0))
                {
                    var totalUnit = await Device.Measurement.ReadDefaultUnit.ResultOrRun(
                        FeatureProperties.Statistics.Find(9)
                    );

                    await ProtocolVersion.Run((Option<int>)2);

                    return new DataFrameInfo(
                        Basis2ExpandedFrameInfo(massUnit, totalUnit)
                    );
                }

                return new DataFrameInfo(
                    BasisFrameInfo(massUnit)
                );
            });

            // The layout is resolved first, since on firmware 2.8.0+ it switches the device to
            // protocol version 2, and the raw text second. ReadInfo can return a cached result, so
            // the layout is resolved without another device round trip when one is already known.
            Read = new Query<Cyvira.Core.Data.DataFrame>(async () =>
            {
                var frameInfo = await ReadInfo.ResultOrRun();

                // Firmware 2.8.0+ is polled with the "DV 255" command, while older firmware uses
                // the device's data frame transaction.
                string output =
                    (await Device.ManufactureInfo.Read.ResultOrRun())
                    .Version.AtLeast(2, 8, 0)
                    ? await Device.Transact("DV 255")
                    : await Device.TransactDataFrame();
                string response = output;

                // The text is parsed against the layout from ReadInfo and is also kept whole as
                // the frame's raw output.
                return new Cyvira.Core.Data.DataFrame(
                    Cyvira.Core.Commands.Measurement.ParseMeasurements(response, frameInfo.Info, DataFrameFormat.BASIS),
                    output
                );
            });

            ReadFormat = new Query<DataFrameFormat>(async () =>
                await Task.FromResult(DataFrameFormat.BASIS)
            );
        }

        /// <summary>
        /// Only Read is refreshed here; ReadInfo, ProtocolVersion and the cached layout lists are
        /// not.
        /// </summary>
        public async Task Refresh()
        {
            await Read.Refresh();
        }

        /// <summary>
        /// Each field is filled on first use by ??= and returned as is afterwards, so the unit
        /// arguments only matter on the first call.
        /// </summary>
        private ImmutableList<MeasurementInfo>? _basisFrame;
        /// <summary>
        /// Basis2FrameInfo and Basis2ExpandedFrameInfo both fill and return this field, so
        /// whichever runs first fixes the list the other returns.
        /// </summary>
        private ImmutableList<MeasurementInfo>? _basis2Frame;

        /// <summary>
        /// Five-column layout for firmware before 2.8.0, in which statistics 5 and 37 share the
        /// passed mass unit.
        /// </summary>
        private ImmutableList<MeasurementInfo> BasisFrameInfo(UnitOfMeasure unit) =>
            _basisFrame ??= (new[]
            {
                new MeasurementInfo(FeatureProperties.Statistics.Find(700)),
                new MeasurementInfo(FeatureProperties.Statistics.Find(3), FeatureProperties.Units.Find(Category.Temperature, 2)),
                new MeasurementInfo(FeatureProperties.Statistics.Find(5), unit),
                new MeasurementInfo(FeatureProperties.Statistics.Find(37), unit),
                new MeasurementInfo(FeatureProperties.Statistics.Find(703), FeatureProperties.Units.Find(Category.String, 0))
            }).ToImmutableList();

        private ImmutableList<MeasurementInfo> Basis2FrameInfo(UnitOfMeasure massFlowUnit, UnitOfMeasure totalUnit) =>
            _basis2Frame ??= (new[]
            {
                new MeasurementInfo(FeatureProperties.Statistics.Find(700)),
                new MeasurementInfo(FeatureProperties.Statistics.Find(3), FeatureProperties.Units.Find(Category.Temperature, 2)),
                new MeasurementInfo(FeatureProperties.Statistics.Find(5), massFlowUnit),
                new MeasurementInfo(FeatureProperties.Statistics.Find(8), totalUnit),
                new MeasurementInfo(FeatureProperties.Statistics.Find(37), massFlowUnit),
                new MeasurementInfo(FeatureProperties.Statistics.Find(703), FeatureProperties.Units.Find(Category.String, 0))
            }).ToImmutableList();

        /// <summary>
        /// Eight-column layout used by ReadInfo on 2.8.0+, with statistics 5 and 37 in the
        /// mass-flow unit and 9 and 12 in the total unit.
        /// </summary>
        private ImmutableList<MeasurementInfo> Basis2ExpandedFrameInfo(UnitOfMeasure massFlowUnit, UnitOfMeasure totalUnit) =>
            _basis2Frame ??= (new[]
            {
                new MeasurementInfo(FeatureProperties.Statistics.Find(700)),
                new MeasurementInfo(FeatureProperties.Statistics.Find(5), massFlowUnit),
                new MeasurementInfo(FeatureProperties.Statistics.Find(37), massFlowUnit),
                new MeasurementInfo(FeatureProperties.Statistics.Find(3), FeatureProperties.Units.Find(Category.Temperature, 2)),
                new MeasurementInfo(FeatureProperties.Statistics.Find(13), FeatureProperties.Units.Find(Category.ValveDrive, 63)),
                new MeasurementInfo(FeatureProperties.Statistics.Find(703), FeatureProperties.Units.Find(Category.String, 0)),
                new MeasurementInfo(FeatureProperties.Statistics.Find(9), totalUnit),
                new MeasurementInfo(FeatureProperties.Statistics.Find(12), totalUnit)
            }).ToImmutableList();

    }
}

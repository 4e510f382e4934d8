/*
 * Declares the data-frame command group: frames, their info, format and decimals, and a
 * protocol-version query that takes an optional int input.
 */
using Cyvira.Core.Data;
using Cyvira.Core.Timing;

namespace Cyvira.Core.Commands
{

    public interface IDataFrame : ICommandGroup
    {
        Query<Data.DataFrame> Read { get; }
        Query<DataFrameInfo> ReadInfo { get; }
        Query<DataFrameFormat> ReadFormat { get; }
        OptionInputQuery<int, int> ProtocolVersion { get; }
        Query<int> ReadFormatDecimals { get; }
    }

}

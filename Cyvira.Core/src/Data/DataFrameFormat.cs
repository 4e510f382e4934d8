/*
 * Lists data frame formats, numbered from zero, with EmulateBlueBoard as the default value.
 */
namespace Cyvira.Core.Data
{
    public enum DataFrameFormat
    {
        EmulateBlueBoard = 0,
        OriginalBlackBoard = 1,
        HighResolution = 2,
        BASIS = 3,
    }
}

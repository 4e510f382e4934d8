/*
 * Lists analog ranges in unipolar and bipolar pairs, so even codes start at zero and odd codes run
 * symmetrically around zero.
 */
namespace Cyvira.Core.IO
{
    public enum AnalogRangeCode
    {
        ZeroToTen = 0,
        NegTenToTen = 1,
        ZeroToFive = 2,
        NegFiveToFive = 3,
        ZeroToTwo = 4,
        NegTwoToTwo = 5,
        ZeroToOne = 6,
        NegOneToOne = 7
    }
}

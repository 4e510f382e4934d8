/*
 * Declares types that expose a Changes property.
 */
namespace Cyvira.Core.Timing
{

    public interface IChange
    {
        Changes Changes { get; }
    }

}

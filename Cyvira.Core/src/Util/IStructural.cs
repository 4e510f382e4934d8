/*
 * Declares types that expose an untyped Structure object.
 */
namespace Cyvira.Core.Util
{

    public interface IStructural
    {
        object Structure { get; }
    }

}

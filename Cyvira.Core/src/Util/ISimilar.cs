/*
 * Declares a similarity comparison with a matching hash code, extending IStructural.
 */
namespace Cyvira.Core.Util
{

    public interface ISimilar<T> : IStructural
    {
        bool Similar(T other);
        int SimilarHashCode();
    }

}

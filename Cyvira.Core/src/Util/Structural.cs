namespace Cyvira.Core.Util
{
    /// <summary>
    /// Base of value-like types: two instances are equal when they have the same runtime type and
    /// structurally equal Structure values (tuples, arrays and sequences are compared item by item).
    /// </summary>
    public abstract class Structural : IStructural
    {
        public abstract object Structure { get; }

        public override bool Equals(object obj) =>
            obj is Structural other &&
            other.GetType() == GetType() &&
            EqualityUtil.StructuralEquals(Structure, other.Structure);

        public override int GetHashCode() =>
            System.HashCode.Combine(GetType(), EqualityUtil.StructuralHashCode(Structure));

        public static bool operator ==(Structural left, Structural right) => Equals(left, right);

        public static bool operator !=(Structural left, Structural right) => !Equals(left, right);
    }

    /// <summary>
    /// A Structural whose similarity is its structural equality.
    /// </summary>
    public abstract class StructuralSimilar<T> : Structural, ISimilar<T>
    {
        public bool Similar(T other) => Equals(other);

        public int SimilarHashCode() => GetHashCode();
    }
}

/*
 * Wraps a sequence so that equality and hashing follow its elements rather than its reference,
 * while enumeration passes straight through to the wrapped source.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Cyvira.Core.Util {
  public class StructuralEnumerable<T> : IEnumerable<T> {
    private readonly IEnumerable<T> Source;

    public StructuralEnumerable(IEnumerable<T> source) {
      Source = source;
    }

    IEnumerator<T> IEnumerable<T>.GetEnumerator() {
      return Source.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() {
      return Source.GetEnumerator();
    }

    /// <summary>
    /// Accepts any IEnumerable, not just another wrapper, and compares it element by element; a
    /// null or non-sequence argument gives false.
    /// </summary>
    public override bool Equals(object obj) {
      var collection = obj as IEnumerable;
      return collection != null && EnumerableUtil.SequenceEqual(Source, collection, null);
    }

    public override int GetHashCode() {
      return EqualityUtil.SequenceHashCode(this);
    }

    /// <summary>
    /// object.Equals treats two nulls as equal and one null as unequal, and otherwise defers to the
    /// Equals override.
    /// </summary>
    public static bool operator ==(StructuralEnumerable<T> left, StructuralEnumerable<T> right) {
      return object.Equals(left, right);
    }

    public static bool operator !=(StructuralEnumerable<T> left, StructuralEnumerable<T> right) {
      return !object.Equals(left, right);
    }
  }
}

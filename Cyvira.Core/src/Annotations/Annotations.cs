/*
 * Attribute and enum types with no behaviour of their own. The three Flags enums hold bit values,
 * and their composite members are unions of those bits.
 */
using System;

namespace Cyvira.Core.Annotations
{
  /// <summary>
  /// Marks a method that raises PropertyChanged for the property named by its argument.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method)]
  public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
  {
  }

  public enum AssertionConditionType
  {
    IS_TRUE = 0,

    IS_FALSE = 1,

    IS_NULL = 2,

    IS_NOT_NULL = 3,
  }

  [Flags]
  public enum CollectionAccessType
  {
    None = 0,

    Read = 1,

    ModifyExistingContent = 2,

    UpdatedContent = 6, // 4 + ModifyExistingContent
  }

  [Flags]
  public enum ImplicitUseKindFlags
  {
    /// <summary>
    /// Default combines Access, Assign and InstantiatedWithFixedConstructorSignature: 1 | 2 | 4 =
    /// 7.
    /// </summary>
    Default = Access | Assign | InstantiatedWithFixedConstructorSignature,

    Access = 1,

    Assign = 2,

    InstantiatedWithFixedConstructorSignature = 4,

    InstantiatedNoFixedConstructorSignature = 8,
  }

  [Flags]
  public enum ImplicitUseTargetFlags
  {
    Default = Itself,

    Itself = 1,

    Members = 2,

    WithInheritors = 4,

    /// <summary>
    /// Itself | Members gives 1 | 2 = 3.
    /// </summary>
    WithMembers = Itself | Members
  }
}

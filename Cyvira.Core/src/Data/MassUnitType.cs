/*
 * Lists mass unit types: standard, normal, true and special, numbered from zero.
 */
namespace Cyvira.Core.Data
{
    public enum MassUnitType
    {
        Standard = 0,
        Normal = 1,
        True = 2,
        Special = 3,
    }
}

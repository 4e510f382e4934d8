/*
 * Lists dynamic mixing modes: automatic, enabled or disabled, with Automatic as zero.
 */
namespace Cyvira.Core.Data.GasMixing
{
    public enum DynamicMixingMode
    {
        Automatic = 0,
        Enabled = 1,
        Disabled = 2
    }
}

/*
 * Lists analyzer modes: disabled, or enabled with or without automatic mix trimming.
 */
namespace Cyvira.Core.Data.GasMixing
{
    public enum AnalyzerMode
    {
        Disable = 0,
        EnabledNoMixTrimming = 1,
        EnabledAutoMixTrimming = 2
    }
}

/*
 * Lists valve override commands; value 4 is unassigned, so DirectDrive is 5.
 */
namespace Cyvira.Core.Data
{
    public enum CODAValveOverride
    {
        Cancel = 0,
        Close = 1,
        Open = 2,
        Hold = 3,
        DirectDrive = 5
    }
}

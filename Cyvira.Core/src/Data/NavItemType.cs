/*
 * Lists navigation item types, one for each section from Devices to Settings.
 */
namespace Cyvira.Core.Data
{

    public enum NavItemType
    {
        Devices = 0,
        Terminals = 1,
        Logs = 2,
        Charts = 3,
        Scripts = 4,
        Variables = 5,
        Settings = 6,
    }

}

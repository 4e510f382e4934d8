namespace Cyvira.Core.Util
{
    /// <summary>
    /// Imported by Devices/Molbox.cs with using static; it has no members.
    /// </summary>
    public static class Lambda
    {
    }
}

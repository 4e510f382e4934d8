/*
 * Immutable holder for a molbox's model, serial number and version strings, and Structure returns
 * all three as one tuple for Structural.
 */
using Cyvira.Core.Util;

namespace Cyvira.Core.Data
{
    public class MolboxInfo : Structural
    {
        public string Model { get; }
        public string SerialNumber { get; }
        public string Version { get; }

        public override object Structure => (Model, SerialNumber, Version);

        public MolboxInfo(string model, string serialNumber, string version)
        {
            Model = model;
            SerialNumber = serialNumber;
            Version = version;
        }
    }
}

/*
 * Holds manufacturing details: a serial, an optional model, a modern version and a controller
 * flag, which Structure combines into one tuple.
 */
using Cyvira.Core.Util;

namespace Cyvira.Core.Data;

public class CODAManufactureInfo : Structural {
    public CODAManufactureInfo(string serial, ModernDeviceVersion version, bool isController, Option<string> model) {
        Serial = serial;
        Version = version;
        IsController = isController;
        Model = model;
    }

    public string Serial { get; }

    public Option<string> Model { get; }
    public ModernDeviceVersion Version { get; }
    public bool IsController { get; }

    public override object Structure => (Serial, Model, Version, IsController);
}

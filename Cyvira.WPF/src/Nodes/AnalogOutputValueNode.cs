/*
 * Edits an analog output reference. It mirrors the input node but offers MAX_AO channels and
 * produces an AnalogOutputValue from the selected device and channel.
 */
using Cyvira.Core.IO;
using Cyvira.Core.References;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using Cyvira.Core.Values;

namespace Cyvira.WPF.Views.Nodes
{
  public class AnalogOutputValueNode
    : IOValueNode<double>
  {
    public AnalogOutputValueNode(int depth, AppManagerWPF manager, Option<AnalogOutputValue> initial)
      : base(depth, manager, initial.Map(x => (IODeviceValue<double>)x), Cyvira.Core.IO.IODevice.MAX_AO, x => x.Value.IOType.HasAnalog())
    {
    }

    public override IODeviceValue<double> IODeviceValue() =>
      AnalogOutputValue();

    public AnalogOutputValue AnalogOutputValue()
    {
      // Validate throws when either combo box has no selection, so an output value is never built
      // with a missing device or channel.
      var (device, channel) = Validate();
      var ioDeviceManager = Manager.IODeviceManager;

      return new AnalogOutputValue
      (
        new IODeviceReference(device, x => ResolveReference(ioDeviceManager, x)),
        channel
      );
    }
  }
}

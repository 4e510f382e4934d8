/*
 * Edits an analog input reference. The IO node base provides the device and channel pickers, with
 * MAX_AI channels and only devices whose IO type has analog. This class turns the chosen pair into
 * an AnalogInputValue.
 */
using Cyvira.Core.IO;
using Cyvira.Core.References;
using Cyvira.Core.Services;
using Cyvira.Core.Util;
using Cyvira.Core.Values;

namespace Cyvira.WPF.Views.Nodes
{
  public class AnalogInputValueNode
    : IOValueNode<double>
  {
    public AnalogInputValueNode(int depth, AppManagerWPF manager, Option<AnalogInputValue> initial)
      : base(depth, manager, initial.Map(x => (IODeviceValue<double>)x), Cyvira.Core.IO.IODevice.MAX_AI, x => x.Value.IOType.HasAnalog())
    {
    }

    public override IODeviceValue<double> IODeviceValue() =>
      AnalogInputValue();

    public AnalogInputValue AnalogInputValue()
    {
      var (device, channel) = Validate();
      var ioDeviceManager = Manager.IODeviceManager;

      // The resolver captures the IO device manager, so the stored device ID is looked up each
      // time the reference is resolved rather than once here.
      return new AnalogInputValue
      (
        new IODeviceReference(device, x => ResolveReference(ioDeviceManager, x)),
        channel
      );
    }
  }
}

/*
 * Points a device-valued custom variable at a device chosen by an expression. Run resolves the
 * variable, evaluates Value to a device reference and resolves that reference to a device. It then
 * stores the reference in the variable and reports the resolved device.
 */
using Cyvira.Core.CustomValues;
using Cyvira.Core.Devices;
using Cyvira.Core.References;
using Cyvira.Core.Values;
using System.Collections.Immutable;
using System.Threading;

namespace Cyvira.Core.Actions
{
    /// <summary>
    /// Evaluates Value and points the referenced device variable at that device.
    /// </summary>
    public class ChangeCustomDeviceVariableAction : UserAction
    {
        public CustomDeviceVariableReference CustomDeviceVariable { get; }

        public UserValue<DeviceReference> Value { get; }

        public override object Structure => (CustomDeviceVariable, Value);

        public ChangeCustomDeviceVariableAction(CustomDeviceVariableReference customDeviceVariable, UserValue<DeviceReference> value)
        {
            CustomDeviceVariable = customDeviceVariable;
            Value = value;
        }

        public override ImmutableList<UserAction> GetActionChildren() => ImmutableList<UserAction>.Empty;

        public override ImmutableList<UserValue> GetValueChildren() => ImmutableList.Create<UserValue>(Value);

        public override ActionSession Run(CancellationToken token)
            => new ActionSession(async progress =>
            {
                var variable = CustomDeviceVariable.Require();
                var value = await Value.GetValue();
                // The device is resolved before the update, and the progress item gets the
                // resolved device rather than the reference, so its message can show the device's
                // name.
                var device = value.Require();
                // The variable keeps the reference itself, not the resolved device object.
                variable.UpdateValue(value);
                progress.OnNext(new ChangeCustomDeviceVariableActionProgress(variable, device));
            });
    }

    public class ChangeCustomDeviceVariableActionProgress : ActionProgress
    {
        public CustomDeviceVariable Variable { get; }

        public IDevice Device { get; }

        /// <summary>
        /// The device name is read when Message is read, from the device object the progress item
        /// holds.
        /// </summary>
        public override string Message => $"Set Device Variable {Variable.Name} to Device {Device.NameOrDefault}";

        public override object Structure => (Variable, Device);

        public ChangeCustomDeviceVariableActionProgress(CustomDeviceVariable variable, IDevice device)
        {
            Variable = variable;
            Device = device;
        }
    }
}

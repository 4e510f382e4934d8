using System;
using System.Threading.Tasks;

using Cyvira.Core.Data;
using Cyvira.Core.Devices;
using Cyvira.Core.Timing;
using Cyvira.Core.Util;


namespace Cyvira.Core.Commands
{
    /// <summary>
    /// Used to query or command the PID configuration of a device.
    /// </summary>
    public class PID
    {
        private readonly Device Device;

        /// <summary>
        /// A query for reading the PID type of the device.
        /// </summary>
        public Query<PIDType> ReadType { get; }

        /// <summary>
        /// A query for reading value of the PID configuration from the device.
        /// </summary>
        public Query<Data.PID> Read { get; }

        /// <summary>
        /// Construct a PID query manager.
        /// </summary>
        /// <param name="device">A device to control.</param>
        public PID(Device device)
        {
            Device = device;

            ReadType = new Query<PIDType>(async () =>
            {
                // Attempt reading PID type from Modbus register.

                try
                {
                    Register reg85 = await Device.Registers.Read.Run(85);

                    var currentFirmware = (await Device.ManufactureInfo.Read.ResultOrRun()).Version;

                    // Control-set bits in register 85 only mean PDDI on firmware older than
                    // 6.14.0; the output-set bit means PDDI on any firmware.
                    bool legacyActiveSet = !currentFirmware.AtLeast(6, 14, 0),
                        controlSetActive = RegisterUtil.BitsEnabled(reg85, 0x4000) || RegisterUtil.BitsEnabled(reg85, 0x8000),
                        outputSetActive = RegisterUtil.BitsEnabled(reg85, 0x0002);

                    // && binds tighter than ||, so this reads (legacy && control) || output.
                    return legacyActiveSet && controlSetActive || outputSetActive
                        ? PIDType.PDDI
                        : PIDType.PDF;
                }
                catch
                {}

                
                // Fall back to the parity of register 23.

                Register reg23 = await Device.Registers.Read.Run(23);
                // Any failure above, including a device without register 85, lands here; an even
                // register 23 means PDF and an odd one means PDDI.
                return reg23.Value % 2 == 0 ? PIDType.PDF : PIDType.PDDI;
            });

            var registerLocations = new
            {
                P = 21,
                D = 22,
                I = 23
            };

            Read = new Query<Data.PID>(async () =>
            {
                // Run rather than ResultOrRun, so the type is re-read before the constants are
                // read and the layout always matches the current setting.
                PIDType pidType = await ReadType.Run();

                switch (pidType)
                {
                    case PIDType.PDF: return new PDF(
                        p: (await Device.Registers.Read.Run(registerLocations.P)).Value,
                        d: (await Device.Registers.Read.Run(registerLocations.D)).Value
                    );

                    case PIDType.PDDI: return new PDDI(
                        p: (await Device.Registers.Read.Run(registerLocations.P)).Value,
                        d: (await Device.Registers.Read.Run(registerLocations.D)).Value,
                        i: (await Device.Registers.Read.Run(registerLocations.I)).Value
                    );

                    default: throw new Exception($"Unexpected PID type ({pidType}).");
                }
            });
        }

        /// <summary>
        /// Refresh cached PID values.
        /// </summary>
        public async Task Refresh()
        {
            await ReadType.Refresh();
            await Read.Refresh();
        }

        /// <summary>
        /// Write the type of PID to the device.
        /// </summary>
        /// <param name="value">The type to be written.</param>
        public async Task WriteType(PIDType value)
        {
            try
            {
                // Register 85 is tried first; if reading or writing it fails, the type is stored
                // in the low bit of register 23 instead.
                await Device.Registers.Integrate(location: 85, mask: 0x3, value: value == PIDType.PDF ? 0x1 : 0x2);
            }
            catch
            {
                await Device.Registers.Integrate(location: 23, mask: 0x1, value: value != PIDType.PDF ? 1 : 0);
            }
        }

        /// <summary>
        /// Write the type of PID to the device, read that type back, and return it.
        /// </summary>
        /// <param name="value">The type to be written.</param>
        /// <returns>The type, as read back from the device.</returns>
        public async Task<PIDType> WriteReadType(PIDType value)
        {
            await WriteType(value);
            return await ReadType.Run();
        }

        /// <summary>
        /// Write a set of PID constants to the device.
        /// </summary>
        /// <param name="value">A PID configuration to write.</param>
        public async Task Write(Data.PID value)
        {
            Register iReg = null;

            Option<Register> reg85;

            try
            {
                reg85 = await Device.Registers.Read.Run(85);
            }
            catch
            {
                reg85 = Option.None<Register>();
            }

            Register
                reg23 = await Device.Registers.Read.Run(23);

            Register
                pReg,
                dReg;

            if (value is PDF pdf)
            {
                pReg = new Register(21, pdf.P);
                dReg = new Register(22, pdf.D);
            }
            else if (value is PDDI pdi)
            {
                pReg = new Register(21, pdi.P);
                dReg = new Register(22, pdi.D);

                iReg = new Register(23, Option.Match(reg85,
                    () =>
                    {
                        bool pdMatch = value.Type == PIDType.PDF,
                            iMatch = pdi.I % 2 == 0;

                        int iValue = pdi.I;

                        if (pdMatch && !iMatch)
                            iValue = pdi.I - 1;
                        else if (!pdMatch && iMatch)
                            iValue = pdi.I + 1;

                        return iValue;
                    },

                    _ => pdi.I
                ));
            }
            else
            {
                throw new Exception($"Unexpected PID type ({value.GetType().Name}).");
            }

            // The type is written before the constants. In the fallback case this sets the
            // register 23 parity, which the adjusted I, computed from the type being written,
            // then has to agree with.
            await WriteType(value: value.Type);

            await Device.Registers.Write(pReg);
            await Device.Registers.Write(dReg);

            if (iReg is not null)
                await Device.Registers.Write(iReg);
        }

        /// <summary>
        /// Write a new PID configuration and return the configuration as reported by the device.
        /// </summary>
        /// <param name="value">A PID configuration to write.</param>
        public async Task<Data.PID> WriteRead(Data.PID value)
        {
            await Write(value);
            return await Read.Run();
        }
    }
}

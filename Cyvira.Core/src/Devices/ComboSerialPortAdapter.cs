/*
 * Lets NModbus talk over a SerialPort by forwarding reads, writes, timeouts and input-buffer
 * discards straight to it.
 */
using System.IO.Ports;
using NModbus.IO;

namespace Cyvira.Core.Devices
{
    public class ComboSerialPortAdapter : IStreamResource
    {
        private readonly SerialPort Port;

        public ComboSerialPortAdapter(SerialPort port)
        {
            Port = port;
        }

        /// <summary>
        /// The infinite-timeout value is SerialPort's own, so a timeout NModbus sets means the same
        /// thing on the port.
        /// </summary>
        public int InfiniteTimeout => SerialPort.InfiniteTimeout;
        public int ReadTimeout
        {
            get => Port.ReadTimeout;
            set => Port.ReadTimeout = value;
        }
        public int WriteTimeout
        {
            get => Port.WriteTimeout;
            set => Port.WriteTimeout = value;
        }

        public void DiscardInBuffer()
        {
            Port.DiscardInBuffer();
        }
        public int Read(byte[] buffer, int offset, int count)
        {
            return Port.Read(buffer, offset, count);
        }
        public void Write(byte[] buffer, int offset, int count)
        {
            Port.Write(buffer, offset, count);
        }
        /// <summary>
        /// Dispose does nothing, so disposing the adapter leaves the port as it is; closing it
        /// stays with whoever created it.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

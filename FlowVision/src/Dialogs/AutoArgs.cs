/*
 * Bundles a return path, COM port, baud rate, device ID and firmware file into one object whose
 * values are fixed once the constructor runs.
 */
using FlowVision.ViewModels;
using System.Windows;
using NLog;
using MaterialDesignThemes.Wpf;

namespace FlowVision.Views.Dialogs
{
    public class AutoArgs
    {
        public string ReturnPath { get; }
        public string COMPort { get; }
        public int BaudRate { get; }

        public string DeviceID { get; }

        public string FirmwareFile { get; }

        /// <summary>
        /// Stores each argument as given, without checks, so null or empty strings and any baud
        /// rate pass through unchanged.
        /// </summary>
        public AutoArgs(string returnPath, string comPort, int baudRate, string deviceID, string firmwareFile)
        {
            this.ReturnPath = returnPath;
            this.COMPort = comPort;
            this.BaudRate = baudRate;
            this.DeviceID = deviceID;
            this.FirmwareFile = firmwareFile;
        }
    }
}

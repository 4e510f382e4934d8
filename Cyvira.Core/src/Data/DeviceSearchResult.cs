/*
 * Describes a device found by a search and ties its ID, model and device type to the Connection it
 * was reached through. Only IsSelected raises PropertyChanged. The other members are plain
 * properties, so bound views do not see later changes to them.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Cyvira.Core.Annotations;
using Cyvira.Core.Devices;

namespace Cyvira.Core.Data
{
    public class DeviceSearchResult : INotifyPropertyChanged
    {
        private bool isSelected;

        /// <summary>
        /// CustomName is not set by the constructor and stays null until it is assigned. isBB9
        /// defaults to false.
        /// </summary>
        public DeviceSearchResult(string id, string model, Connection connection, DeviceType type, bool isBB9 = false)
        {
            DeviceID = id;
            Model = model;

            Connection = connection;
            Type = type;
            IsBB9 = isBB9;
        }

        /// <summary>
        /// Optional
        /// </summary>
        public string DeviceID { get; set; }
        /// <summary>
        /// Optional
        /// </summary>
        public string Model { get; set; }
        /// <summary>
        /// Optional
        /// </summary>
        public string CustomName { get; set; }

        /// <summary>
        /// Should throw exception if its null.
        /// </summary>
        public string ConnectionName => Connection.Name;

        /// <summary>
        /// ConnectionName reads Name from this object on each access.
        /// </summary>
        public Connection Connection { get; set; }

        public DeviceType Type { get; set; }

        public bool IsBB9 { get; set; }

        public bool IsSelected
        {
            get { return isSelected; }
            // The setter raises PropertyChanged on every assignment, even when the value has not
            // changed.
            set {
                isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

}

/*
 * Holds a serial port name and a selection flag for a bindable list of ports. Only IsSelected
 * raises PropertyChanged; changes to Name are not announced.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Cyvira.Core.Annotations;


namespace Cyvira.Core.Data
{
    public class COMPort : INotifyPropertyChanged
    {

        public event PropertyChangedEventHandler PropertyChanged;

        public COMPort(string name)
        {
            Name = name;
        }

        public string Name { get; set; } 

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        private bool isSelected;
        public bool IsSelected
        {
            get { return isSelected; }
            // The event fires on every assignment, even when the new value equals the old one.
            set
            {
                isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }
    }

}

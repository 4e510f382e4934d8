/*
 * Wraps a value with a selection flag that notifies bindings when it changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Cyvira.Core.Annotations;
using Cyvira.Core.Util;

namespace Cyvira.Core.Util
{
    public class Selectable<T> : Structural, INotifyPropertyChanged
    {
        public T Value { get; }
        private bool isSelected;

        /// <summary>
        /// Structure exposes the pair (Value, IsSelected) to the Structural base.
        /// </summary>
        public override object Structure => (Value, IsSelected);

        public Selectable(T value, bool isSelected)
        {
            this.Value = value;
            this.IsSelected = isSelected;
        }

        public bool IsSelected
        {
            get => isSelected;
            set
            {
                // The event is raised on every set, even when the value is unchanged.
                isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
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

/*
 * Gives derived classes a setter helper that stores a value and raises PropertyChanged only when
 * the value actually changed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Cyvira.Core.Util
{
    public abstract class NotifyPropertyChanged : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Name defaults to the calling property's name. The field is always overwritten, even when
        /// the new value equals the old.
        /// </summary>
        public void SetNotify<T>(T value, ref T field, [System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            var original = field;
            field = value;
            if (!EqualityComparer<T>.Default.Equals(original, value))
            {
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}

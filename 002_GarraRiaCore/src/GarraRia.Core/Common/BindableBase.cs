using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GarraRia.Core.Common
{
    /// <summary>Base of the view-models: raises <see cref="PropertyChanged"/> when a property really changes.</summary>
    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Stores the value and raises the change; false when the value was already the same.</summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            RaisePropertyChanged(name);
            return true;
        }

        /// <summary>As <see cref="SetProperty{T}(ref T, T, string)"/>, then runs <paramref name="onChanged"/>.</summary>
        protected bool SetProperty<T>(ref T field, T value, Action onChanged, [CallerMemberName] string name = null)
        {
            if (!SetProperty(ref field, value, name)) return false;
            onChanged?.Invoke();
            return true;
        }

        /// <summary>Raises the change of one property; null means every property.</summary>
        protected void RaisePropertyChanged(string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}

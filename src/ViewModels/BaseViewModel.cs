/*
 * Base for view models. Title and the properties of subclasses are written through SetProperty,
 * which stores the value and raises PropertyChanged, named after the calling property, only on a
 * real change.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Resto.Front.Api.LogisticsConnectorPlugin.ViewModels
{
    public class BaseViewModel : INotifyPropertyChanged
    {
        private string title;

        public string Title
        {
            get => title;
            set => SetProperty(ref title, value);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Stores the value and raises PropertyChanged, only when the value differs.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Uses T's default equality, so assigning an equal string or the same reference
            // returns false and raises nothing.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }
}

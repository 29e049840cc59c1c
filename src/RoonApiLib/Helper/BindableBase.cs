/*
 * Implements INotifyPropertyChanged through a private event. Derived setters call SetProperty,
 * which assigns the new value and raises PropertyChanged only when object.Equals reports a
 * difference. It returns whether a change happened.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RoonApiLib.Helper
{
    public class BindableBase : INotifyPropertyChanged
    {
        private event PropertyChangedEventHandler _PropertyChangedEvent;
        public event PropertyChangedEventHandler PropertyChanged
        {
            add { _PropertyChangedEvent += value; }
            remove { _PropertyChangedEvent -= value; }
        }

        /// <summary>
        /// CallerMemberName supplies the calling property's name when no name is passed.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (_PropertyChangedEvent != null)
                _PropertyChangedEvent(this, new PropertyChangedEventArgs(propertyName));
        }

        protected virtual bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
        {
            if (!object.Equals(field, value))
            {
                field = value;
                OnPropertyChanged(propertyName);
                return true;
            }
            return false;
        }

    }
}

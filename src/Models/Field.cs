/*
 * Holds one input value together with its validation state, and raises PropertyChanged only when a
 * property's value actually differs.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Quavefen.Models
{
    public class Field : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private string _value;
        public string Value
        {
            get { return _value; }
            set
            {
                // Ordinal comparison: "a" to "A" raises the event, while assigning the same
                // string, or null over null, does not.
                if (!string.Equals(_value, value, System.StringComparison.Ordinal))
                {
                    this._value = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private bool _isNotValid;
        /// <summary>
        /// Not recalculated when Value changes; whoever validates must set this and
        /// NotValidMessageError together, or a stale error stays after the value is corrected.
        /// </summary>
        public bool IsNotValid
        {
            get { return _isNotValid; }
            set
            {
                if (_isNotValid != value)
                {
                    this._isNotValid = value;
                    NotifyPropertyChanged();
                }
            }
        }
        
        private string _notValidMessageError;
        public string NotValidMessageError
        {
            get { return _notValidMessageError; }
            set
            {
                if (!string.Equals(_notValidMessageError, value, System.StringComparison.Ordinal))
                {
                    this._notValidMessageError = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Reports the caller's property name through CallerMemberName; with no subscribers nothing
        /// happens.
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

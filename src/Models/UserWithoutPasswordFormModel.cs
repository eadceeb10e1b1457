/*
 * Holds a single email Field with its validation state and raises PropertyChanged when that Field
 * object is replaced.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Quavefen.Models
{
    public class UserWithoutPasswordFormModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Starts as a new Field, so Email is non-null unless null is assigned; replacing it is
        /// detected by reference.
        /// </summary>
        private Field _email = new Field();
        public Field Email
        {
            get { return _email; }
            set
            {
                if (!Equals(_email, value))
                {
                    this._email = value;
                    NotifyPropertyChanged();
                }
            }
        }

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

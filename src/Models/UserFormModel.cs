/*
 * Holds the email and password inputs, each as a Field carrying its own value and validation
 * state.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Quavefen.Models
{
    public class UserFormModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Both fields start as empty Field instances and stay non-null unless null is assigned;
        /// changes inside them notify on the Field only.
        /// </summary>
        private Field _email = new Field();
        public Field Email
        {
            get { return _email; }
            set
            {
                // Reference comparison, since Field has no Equals override.
                if (!Equals(_email, value))
                {
                    this._email = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private Field _password = new Field();

        public Field Password
        {
            get { return _password; }
            set
            {
                if (!Equals(_password, value))
                {
                    this._password = value;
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

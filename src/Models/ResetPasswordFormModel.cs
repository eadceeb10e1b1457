/*
 * Groups the inputs for a password reset: a password Field with its validation state plus the
 * RequestID and Token strings, each raising PropertyChanged on change.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Quavefen.Models
{
    public class ResetPasswordFormModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Starts as an empty Field so bindings to Password.Value work without setup; edits inside
        /// the Field raise events on the Field, not on this form.
        /// </summary>
        private Field _password = new Field();

        public Field Password
        {
            get { return _password; }
            set
            {
                // Field has no Equals override, so this is a reference check, and only replacing
                // the Field with another instance notifies.
                if (!Equals(_password, value))
                {
                    this._password = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private string _requestId;

        public string RequestID
        {
            get { return _requestId; }
            set
            {
                if (!string.Equals(_requestId, value, StringComparison.Ordinal))
                {
                    this._requestId = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private string _token;

        public string Token
        {
            get { return _token; }
            set
            {
                if (!string.Equals(_token, value, StringComparison.Ordinal))
                {
                    this._token = value;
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

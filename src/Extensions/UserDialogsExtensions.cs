using System;
using Acr.UserDialogs;
using Xamarin.Forms;

namespace Quavefen.Extensions
{
    /// <summary>
    /// Extensions of the user dialogs.
    /// </summary>
    public static class UserDialogsExtensions
    {
        /// <summary>
        /// Shows a toast in the error colour of the app (ErrorToastColor in App.xaml).
        /// </summary>
        /// <param name="dialogs">The dialogs.</param>
        /// <param name="message">The message.</param>
        /// <param name="duration">How long the toast stays.</param>
        public static void ErrorToast(this IUserDialogs dialogs, string message, TimeSpan duration)
        {
            dialogs.Toast(new ToastConfig(message)
            {
                BackgroundColor = (Color)Application.Current.Resources["ErrorToastColor"],
                Duration = duration
            });
        }
    }
}

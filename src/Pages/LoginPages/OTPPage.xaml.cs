/*
 * Mirrors a typed one-time code across six labels and toggles a password show/hide control, with
 * OTPViewModel (built from the page's navigation, password entry and request ID) as binding
 * context.
 */
using Quavefen.Controls;
using Quavefen.ViewModels.LoginModels;
using System.Collections.Generic;
using Xamarin.Forms;

namespace Quavefen.Pages.LoginPages
{
    public partial class OTPPage : ContentPage
    {
        /// <summary>
        /// Six labels in display order, where label i shows character i of the editor text.
        /// </summary>
        List<Label> _labels;
        OTPViewModel _OTPViewModel;
        public OTPPage(string requestID)
        {
            InitializeComponent();
            _OTPViewModel = new OTPViewModel(Navigation, passwordEntry, requestID);
            BindingContext = _OTPViewModel;

            #region OTPs 
            _labels = new List<Label>();
            _labels.Add(label1);
            _labels.Add(label2);
            _labels.Add(label3);
            _labels.Add(label4);
            _labels.Add(label5);
            _labels.Add(label6);
            #endregion
        }

        #region Events 
        private void EditorTextChanged(object sender, TextChangedEventArgs e)
        {
            var editor = sender as Editor;
            string text = editor.Text;

            // Trimming sets Text again, which runs this handler again with six characters; this
            // pass still uses the longer local text, but the loop stops at _labels.Count.
            if (text.Length > 6)
            {
                editor.Text = text.Substring(0, 6);
            }
            // Six characters count as complete, so the editor drops focus and the box background
            // switches to the app resource.
            if (text.Length >= 6)
            {
                editor.Unfocus();
                _OTPViewModel.BackgroundColorBoxView = (Color)Application.Current.Resources["BoxViewBackgroundColor"];
            }

            for (int i = 0; i < _labels.Count; i++)
            {
                var currentLabel = _labels[i];

                if (i < text.Length)
                {
                    currentLabel.Text = text.Substring(i, 1);
                }
                else
                {
                    // Clears labels past the typed length, for example after a deletion.
                    currentLabel.Text = "";
                }
            }
        }

        private void PasswordEntryTextChanged(object sender, TextChangedEventArgs e)
        {
            // The show/hide toggle appears only while the password has text.
            if (passwordEntry.Text.Length > 0)
            {
                _OTPViewModel.IsShowHidePasswordVisible = true;
            }
            else
            {
                _OTPViewModel.IsShowHidePasswordVisible = false;
            }
        } 
        #endregion
    }
}

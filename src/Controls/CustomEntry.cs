using Xamarin.Forms;

namespace Quavefen.Controls
{
    /// <summary>
    /// Entry that carries a validation error: the error text and whether its error border shows.
    /// </summary>
    public class CustomEntry : Entry
    {
        #region Properties

        public static readonly BindableProperty ErrorTextProperty =
            BindableProperty.Create(nameof(ErrorText), typeof(string), typeof(CustomEntry), null);

        /// <summary>
        /// Text that tells what is wrong with the value.
        /// </summary>
        public string ErrorText
        {
            get => (string)GetValue(ErrorTextProperty);
            set => SetValue(ErrorTextProperty, value);
        }

        public static readonly BindableProperty IsBorderErrorVisibleProperty =
            BindableProperty.Create(nameof(IsBorderErrorVisible), typeof(bool), typeof(CustomEntry), false);

        /// <summary>
        /// Whether the entry shows its error border.
        /// </summary>
        public bool IsBorderErrorVisible
        {
            get => (bool)GetValue(IsBorderErrorVisibleProperty);
            set => SetValue(IsBorderErrorVisibleProperty, value);
        }

        #endregion
    }
}

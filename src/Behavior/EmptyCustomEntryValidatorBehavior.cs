using Quavefen.Controls;
using Xamarin.Forms;

namespace Quavefen.Behavior
{
    /// <summary>
    /// Shows the error border of a CustomEntry while its text is empty, and hides it once text is typed.
    /// </summary>
    public class EmptyCustomEntryValidatorBehavior : Behavior<CustomEntry>
    {
        protected override void OnAttachedTo(CustomEntry entry)
        {
            base.OnAttachedTo(entry);
            entry.TextChanged += OnEntryTextChanged;
        }

        protected override void OnDetachingFrom(CustomEntry entry)
        {
            entry.TextChanged -= OnEntryTextChanged;
            base.OnDetachingFrom(entry);
        }

        private void OnEntryTextChanged(object sender, TextChangedEventArgs e)
        {
            // Set as the view's own change, like typed text, so a one-way binding of the page stays.
            ((IElementController)sender).SetValueFromRenderer(CustomEntry.IsBorderErrorVisibleProperty, string.IsNullOrEmpty(e.NewTextValue));
        }
    }
}

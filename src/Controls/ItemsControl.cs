using System.Collections;
using Xamarin.Forms;

namespace Quavefen.Controls
{
    /// <summary>
    /// Vertical stack that shows one view per item of ItemsSource, built from ItemTemplate, and
    /// follows the changes of a collection that notifies them.
    /// </summary>
    public class ItemsControl : StackLayout
    {
        #region Properties

        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(ItemsControl), null,
                propertyChanged: (bindable, oldValue, newValue) => BindableLayout.SetItemsSource(bindable, (IEnumerable)newValue));

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public static readonly BindableProperty ItemTemplateProperty =
            BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(ItemsControl), null,
                propertyChanged: (bindable, oldValue, newValue) => BindableLayout.SetItemTemplate(bindable, (DataTemplate)newValue));

        public DataTemplate ItemTemplate
        {
            get => (DataTemplate)GetValue(ItemTemplateProperty);
            set => SetValue(ItemTemplateProperty, value);
        }

        #endregion
    }
}

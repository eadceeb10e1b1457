/*
 * A horizontally scrolling row of labels that mirrors a string list and tracks a single selected
 * index. Replacing ItemsSource rebuilds every label and resets the selection to the first one
 * without running the command. A tap calls Select, which restyles, optionally scrolls, and then
 * passes the tapped text to the command. Every colour and font property restyles the labels
 * already built through one shared update.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Xamarin.Forms;

namespace Quavefen.Controls
{
    /// <summary>
    /// Horizontal, scrollable row of tappable texts, one per item of ItemsSource. The first item is
    /// selected when the list is set; tapping another selects it and executes
    /// SelectedItemChangedCommand with its text.
    /// </summary>
    public class SegmentedBarControl : ContentView
    {
        #region Properties

        /// <summary>
        /// Only assigning a new list rebuilds the row. List&lt;string&gt; raises no change events,
        /// so adding to the same list leaves the labels unchanged.
        /// </summary>
        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(nameof(ItemsSource), typeof(List<string>), typeof(SegmentedBarControl), null,
                propertyChanged: (bindable, oldValue, newValue) => ((SegmentedBarControl)bindable).CreateItems());

        public List<string> ItemsSource
        {
            get => (List<string>)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public static readonly BindableProperty SelectedItemChangedCommandProperty =
            BindableProperty.Create(nameof(SelectedItemChangedCommand), typeof(ICommand), typeof(SegmentedBarControl), null);

        public ICommand SelectedItemChangedCommand
        {
            get => (ICommand)GetValue(SelectedItemChangedCommandProperty);
            set => SetValue(SelectedItemChangedCommandProperty, value);
        }

        /// <summary>
        /// Every look property is created through CreateLookProperty, so changing it restyles the
        /// existing labels at once.
        /// </summary>
        public static readonly BindableProperty TextColorProperty = CreateLookProperty(nameof(TextColor), typeof(Color), Color.Default);

        public Color TextColor
        {
            get => (Color)GetValue(TextColorProperty);
            set => SetValue(TextColorProperty, value);
        }

        public static readonly BindableProperty SelectedTextColorProperty = CreateLookProperty(nameof(SelectedTextColor), typeof(Color), Color.Default);

        public Color SelectedTextColor
        {
            get => (Color)GetValue(SelectedTextColorProperty);
            set => SetValue(SelectedTextColorProperty, value);
        }

        public static readonly BindableProperty SelectedLineColorProperty = CreateLookProperty(nameof(SelectedLineColor), typeof(Color), Color.Default);

        /// <summary>
        /// Colour behind the selected text.
        /// </summary>
        public Color SelectedLineColor
        {
            get => (Color)GetValue(SelectedLineColorProperty);
            set => SetValue(SelectedLineColorProperty, value);
        }

        public static readonly BindableProperty FontFamilyProperty = CreateLookProperty(nameof(FontFamily), typeof(string), null);

        public string FontFamily
        {
            get => (string)GetValue(FontFamilyProperty);
            set => SetValue(FontFamilyProperty, value);
        }

        public static readonly BindableProperty SelectedFontFamilyProperty = CreateLookProperty(nameof(SelectedFontFamily), typeof(string), null);

        public string SelectedFontFamily
        {
            get => (string)GetValue(SelectedFontFamilyProperty);
            set => SetValue(SelectedFontFamilyProperty, value);
        }

        public static readonly BindableProperty AutoScrollProperty =
            BindableProperty.Create(nameof(AutoScroll), typeof(bool), typeof(SegmentedBarControl), false);

        /// <summary>
        /// Whether the row scrolls to the item that gets selected.
        /// </summary>
        public bool AutoScroll
        {
            get => (bool)GetValue(AutoScrollProperty);
            set => SetValue(AutoScrollProperty, value);
        }

        #endregion

        private readonly ScrollView _scrollView;
        private readonly StackLayout _itemsLayout;
        /// <summary>
        /// Indexes both _itemsLayout.Children and ItemsSource, which line up because CreateItems
        /// adds one label per item in order. It stays 0 for a null list, where no label matches it.
        /// </summary>
        private int _selectedIndex;

        public SegmentedBarControl()
        {
            _itemsLayout = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 0 };
            _scrollView = new ScrollView
            {
                Orientation = ScrollOrientation.Horizontal,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
                Content = _itemsLayout
            };
            Content = _scrollView;
        }

        #region Private Methods

        private static BindableProperty CreateLookProperty(string name, System.Type type, object defaultValue)
        {
            return BindableProperty.Create(name, type, typeof(SegmentedBarControl), defaultValue,
                propertyChanged: (bindable, oldValue, newValue) => ((SegmentedBarControl)bindable).UpdateItems());
        }

        /// <summary>
        /// Builds one label per item and selects the first one.
        /// </summary>
        private void CreateItems()
        {
            // Clearing and resetting to 0 happen before the null check, so a control whose list is
            // removed keeps no stale labels or index.
            _itemsLayout.Children.Clear();
            _selectedIndex = 0;
            if (ItemsSource == null)
                return;

            foreach (var item in ItemsSource)
            {
                var label = new Label { Text = item, Padding = new Thickness(15, 8) };
                var tap = new TapGestureRecognizer();
                // The handler looks up the label's position among the children when it is tapped.
                tap.Tapped += (sender, e) => Select(_itemsLayout.Children.IndexOf(label));
                label.GestureRecognizers.Add(tap);
                _itemsLayout.Children.Add(label);
            }
            // The first label gets the selected look here, but the command does not run for this
            // initial selection.
            UpdateItems();
        }

        private void Select(int index)
        {
            // IndexOf gives -1 for a label no longer in the row. Tapping the already-selected
            // label does nothing, so the command runs only on a change.
            if (index < 0 || index == _selectedIndex)
                return;

            _selectedIndex = index;
            UpdateItems();
            if (AutoScroll)
                _scrollView.ScrollToAsync(_itemsLayout.Children[index], ScrollToPosition.Center, true);

            // The text is read from the current list. With items "Day", "Week", "Month", a tap on
            // the third label gives index 2 and passes "Month".
            var item = ItemsSource[index];
            // CanExecute receives the same item, so the command can refuse it after the row
            // already shows it as selected.
            if (SelectedItemChangedCommand != null && SelectedItemChangedCommand.CanExecute(item))
                SelectedItemChangedCommand.Execute(item);
        }

        /// <summary>
        /// Gives every label the colours and font of its state.
        /// </summary>
        private void UpdateItems()
        {
            // Unselected labels get a transparent background. With the defaults, the colours stay
            // Color.Default and a null font family leaves the platform font.
            for (int i = 0; i < _itemsLayout.Children.Count; i++)
            {
                var label = (Label)_itemsLayout.Children[i];
                bool selected = i == _selectedIndex;
                label.TextColor = selected ? SelectedTextColor : TextColor;
                label.BackgroundColor = selected ? SelectedLineColor : Color.Transparent;
                label.FontFamily = selected ? SelectedFontFamily : FontFamily;
            }
        }

        #endregion
    }
}

// Stand-in for the XamEffects package: BorderView and the Commands.Tap / TouchEffect.Color attached properties.
using System.Windows.Input;
using Xamarin.Forms;

namespace XamEffects
{
    /// <summary>A content view with rounded corners.</summary>
    public class BorderView : ContentView
    {
        public static readonly BindableProperty CornerRadiusProperty = BindableProperty.Create(
            nameof(CornerRadius), typeof(double), typeof(BorderView), 0d);

        public double CornerRadius
        {
            get => (double)GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }
    }

    /// <summary>The command a view runs when tapped.</summary>
    public static class Commands
    {
        public static readonly BindableProperty TapProperty = BindableProperty.CreateAttached(
            "Tap", typeof(ICommand), typeof(Commands), null);

        public static ICommand GetTap(BindableObject view) => (ICommand)view.GetValue(TapProperty);

        public static void SetTap(BindableObject view, ICommand value) => view.SetValue(TapProperty, value);
    }

    /// <summary>The colour a view flashes when touched.</summary>
    public static class TouchEffect
    {
        public static readonly BindableProperty ColorProperty = BindableProperty.CreateAttached(
            "Color", typeof(Color), typeof(TouchEffect), Color.Default);

        public static Color GetColor(BindableObject view) => (Color)view.GetValue(ColorProperty);

        public static void SetColor(BindableObject view, Color value) => view.SetValue(ColorProperty, value);
    }
}

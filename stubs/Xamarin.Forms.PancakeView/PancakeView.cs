// Stand-in for the Xamarin.Forms.PancakeView package: a content view with per-corner radii.
namespace Xamarin.Forms.PancakeView
{
    /// <summary>A content view with rounded corners.</summary>
    public class PancakeView : ContentView
    {
        public static readonly BindableProperty CornerRadiusProperty = BindableProperty.Create(
            nameof(CornerRadius), typeof(CornerRadius), typeof(PancakeView), default(CornerRadius));

        public CornerRadius CornerRadius
        {
            get => (CornerRadius)GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }
    }
}

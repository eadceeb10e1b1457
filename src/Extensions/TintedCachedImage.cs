using FFImageLoading.Svg.Forms;
using Xamarin.Forms;

namespace Quavefen.Extensions
{
    /// <summary>
    /// SVG image drawn in one colour, e.g. a cartridge in the colour of its strength.
    /// </summary>
    public class TintedCachedImage : SvgCachedImage
    {
        #region property_tintColor
        public static readonly BindableProperty TintColorProperty = BindableProperty.Create(
            nameof(TintColor), typeof(Color), typeof(TintedCachedImage), Color.Default);

        public Color TintColor
        {
            get => (Color)GetValue(TintColorProperty);
            set => SetValue(TintColorProperty, value);
        }
        #endregion

        #region property_svgSource
        /// <summary>
        /// Name of the SVG file shown; sets the image source.
        /// </summary>
        public string SvgSource
        {
            get => (Source as FileImageSource)?.File;
            set => Source = value;
        }
        #endregion
    }
}

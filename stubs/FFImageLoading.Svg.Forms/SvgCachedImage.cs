// Stand-in for the FFImageLoading.Svg.Forms package: SvgCachedImage is a plain Forms image.
using Xamarin.Forms;

namespace FFImageLoading.Svg.Forms
{
    /// <summary>An image whose source names an SVG file; nothing is drawn here.</summary>
    public class SvgCachedImage : Image
    {
    }
}

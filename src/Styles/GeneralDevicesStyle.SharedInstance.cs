/*
 * Provides one shared, XAML-compiled resource dictionary object for reuse.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Quavefen.Styles
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GeneralDevicesStyle : ResourceDictionary
    {
        /// <summary>
        /// Built once at type initialization; every read returns that same object.
        /// </summary>
        public static GeneralDevicesStyle SharedInstance { get; } = new GeneralDevicesStyle();
    }
}

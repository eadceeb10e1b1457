using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Quavefen.Styles
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GeneralDevicesStyle : ResourceDictionary
    {
        public GeneralDevicesStyle()
        {
            // Without this, no markup styles are loaded.
            InitializeComponent();
        }
        /// <summary>
        /// One app-wide instance; changes to it affect every consumer.
        /// </summary>
        public static GeneralDevicesStyle SharedInstance { get; } = new GeneralDevicesStyle();
    }
}

/*
 * Page that builds its XAML layout, then binds a view model holding this page's navigation, the
 * expected device serial number and the barcode-bypass flag.
 */
using Quavefen.ViewModels.ConnectDeviceModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Quavefen.Pages.ConnectDevicePages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class InstructionsPage : ContentPage
    {
        public InstructionsPage(string deviceSerialNumberExpected, bool bypassBarcodePage = false)
        {
            InitializeComponent();
            // Passing this page's Navigation lets the view model push or pop pages on this page's
            // stack.
            BindingContext = new InstructionsViewModel(this.Navigation, deviceSerialNumberExpected, bypassBarcodePage);

        }
    }
}

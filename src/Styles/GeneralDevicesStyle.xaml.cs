/*
 * Code-behind that builds a Xamarin.Forms resource dictionary from its paired XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Quavefen.Styles
{
    public partial class GeneralDevicesStyle : ResourceDictionary
    {
        public GeneralDevicesStyle()
        {
            // Loads the XAML-declared resources; without this call the dictionary stays empty.
            InitializeComponent();
        }
    }
}

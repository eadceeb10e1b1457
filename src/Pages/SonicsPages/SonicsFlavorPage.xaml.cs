/*
 * Builds a XAML page whose bindings resolve against a view model made from the caller's group and
 * this page's navigation.
 */
using Quavefen.Extensions;
using Quavefen.Models;
using Quavefen.ViewModels;
using Quavefen.ViewModels.SonicsModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Quavefen.Pages.SonicsPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SonicsFlavorPage : ContentPage
    {
        public SonicsFlavorPage(SonicsGroupModel sonicsGroupModel)
        {
            InitializeComponent();

            // The view model gets this page's own Navigation alongside the group passed to the
            // constructor.
            BindingContext = new SonicsFlavorViewModel
                (Navigation,
                 sonicsGroupModel);
        }
    }
}

/*
 * Code-behind for a XAML-defined resource dictionary.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Quavefen.Styles
{
	public partial class SmallDevicesStyle : ResourceDictionary
	{
		public SmallDevicesStyle ()
		{
			// Loads the paired XAML, filling this dictionary with its resources.
			InitializeComponent ();
		}
	}
}

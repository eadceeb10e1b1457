/*
 * Pairs a BLE device model with a Xamarin.Forms padding for list display.
 */
using Xamarin.Forms;

namespace Quavefen.Models
{
    public class BLEDeviceCollectionViewModel
    {
        public BLEDeviceModel BLEDeviceModel { get; set; }

        public Thickness Padding { get; set; }
    }
}

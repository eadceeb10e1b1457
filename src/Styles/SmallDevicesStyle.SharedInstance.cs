/*
 * Provides one shared SmallDevicesStyle resource dictionary for reuse.
 */
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Quavefen.Styles
{
    public partial class SmallDevicesStyle : ResourceDictionary
    {
        /// <summary>
        /// Get-only, so callers outside the class cannot replace it.
        /// </summary>
        public static SmallDevicesStyle SharedInstance { get; } = new SmallDevicesStyle();
    }
}

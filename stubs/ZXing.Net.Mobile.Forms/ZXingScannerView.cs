// Stand-in for the ZXing.Net.Mobile.Forms package: a scanner view whose "camera" sees the codes handed to Present.
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using ZXing.Common;

namespace ZXing.Net.Mobile.Forms
{
    /// <summary>
    /// A barcode scanner view. There is no camera: <see cref="Present"/> shows a code to every live scanner, which
    /// while scanning and analyzing reports it through OnScanResult with a result decoded by ZXing from a rendered QR code.
    /// </summary>
    public class ZXingScannerView : View
    {
        public static readonly BindableProperty IsScanningProperty = BindableProperty.Create(
            nameof(IsScanning), typeof(bool), typeof(ZXingScannerView), false);

        public static readonly BindableProperty IsAnalyzingProperty = BindableProperty.Create(
            nameof(IsAnalyzing), typeof(bool), typeof(ZXingScannerView), true);

        static readonly List<WeakReference<ZXingScannerView>> Views = new List<WeakReference<ZXingScannerView>>();

        public ZXingScannerView()
        {
            lock (Views)
                Views.Add(new WeakReference<ZXingScannerView>(this));
        }

        public bool IsScanning
        {
            get => (bool)GetValue(IsScanningProperty);
            set => SetValue(IsScanningProperty, value);
        }

        /// <summary>While false the camera stays on but no code is read.</summary>
        public bool IsAnalyzing
        {
            get => (bool)GetValue(IsAnalyzingProperty);
            set => SetValue(IsAnalyzingProperty, value);
        }

        /// <summary>Raised on the presenting thread (not the main thread) for each code seen.</summary>
        public event Action<Result> OnScanResult;

        public void AutoFocus()
        {
        }

        public void AutoFocus(int x, int y)
        {
        }

        /// <summary>
        /// Puts a QR code holding <paramref name="text"/> before the camera: renders it with ZXing's writer, decodes
        /// the picture with ZXing's reader, and raises OnScanResult on every scanner that is scanning, analyzing and
        /// shown in a parent. Returns how many scanners saw it.
        /// </summary>
        public static int Present(string text)
        {
            var matrix = new MultiFormatWriter().encode(text, BarcodeFormat.QR_CODE, 200, 200);
            var pixels = new byte[matrix.Width * matrix.Height];
            for (int y = 0; y < matrix.Height; y++)
                for (int x = 0; x < matrix.Width; x++)
                    pixels[y * matrix.Width + x] = matrix[x, y] ? (byte)0 : (byte)255;
            var source = new RGBLuminanceSource(pixels, matrix.Width, matrix.Height, RGBLuminanceSource.BitmapFormat.Gray8);
            var result = new MultiFormatReader().decode(new BinaryBitmap(new HybridBinarizer(source)));
            if (result == null)
                return 0;

            var seeing = new List<ZXingScannerView>();
            lock (Views)
            {
                Views.RemoveAll(w => !w.TryGetTarget(out _));
                foreach (var weak in Views)
                    if (weak.TryGetTarget(out var view) && view.IsScanning && view.IsAnalyzing && view.Parent != null)
                        seeing.Add(view);
            }
            foreach (var view in seeing)
                view.OnScanResult?.Invoke(result);
            return seeing.Count;
        }
    }
}

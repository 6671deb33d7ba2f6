/*
 * Supplies one cached application icon image. GetIcon tries to decode the embedded icon resource,
 * first by a relative URI and then by a pack URI, and keeps its frame with the most pixels. If
 * that fails, it draws a small blue rounded square with a white letter instead. The result is
 * frozen and stored in a static field, so later calls return that same instance.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Resources;

namespace DRM_X5Client
{
    /// <summary>
    /// Single source of the app's visual brand.
    ///
    /// The app icon is read from the application's resources; if it cannot
    /// be loaded, a simple icon is drawn in code instead.
    /// </summary>
    public static class AppIcon
    {
        private const string ResourceName = "DRM-X5MediaPackager.ico";

        /// <summary>
        /// Null until the first GetIcon call sets it.
        /// </summary>
        private static ImageSource _cached;

        /// <summary>The application icon, largest frame.</summary>
        public static ImageSource GetIcon()
        {
            if (_cached != null) return _cached;
            // A failed resource load yields null from FromResource, so the coalescing falls
            // through to the drawn icon; either way the cache is filled and later calls skip
            // loading.
            _cached = FromResource() ?? MakeFallback();
            return _cached;
        }

        private static ImageSource FromResource()
        {
            try
            {
                Stream stream = OpenResourceStream();
                if (stream == null) return null;
                // The using block disposes the stream whether decoding succeeds or throws, while
                // OnLoad caching reads all pixels before disposal so the frame stays usable
                // afterwards.
                using (stream)
                {
                    // The icon stores several frames; keep the largest one.
                    IconBitmapDecoder decoder = new IconBitmapDecoder(
                        stream,
                        BitmapCreateOptions.PreservePixelFormat,
                        BitmapCacheOption.OnLoad);
                    BitmapFrame best = LargestFrame(decoder);
                    if (best == null) return null;
                    // Freezing makes the frame read-only and usable from threads other than the
                    // one that created it.
                    best.Freeze();
                    return best;
                }
            }
            catch { return null; }
        }

        private static Stream OpenResourceStream()
        {
            try
            {
                // Each lookup is wrapped separately, so an exception from the relative form still
                // lets the pack URI be tried; null from both means the drawn icon is used.
                StreamResourceInfo info = Application.GetResourceStream(new Uri(ResourceName, UriKind.Relative));
                if (info != null) return info.Stream;
            }
            catch { }
            try
            {
                StreamResourceInfo info = Application.GetResourceStream(
                    new Uri("pack://application:,,,/" + ResourceName, UriKind.Absolute));
                if (info != null) return info.Stream;
            }
            catch { }
            return null;
        }

        private static BitmapFrame LargestFrame(IconBitmapDecoder decoder)
        {
            BitmapFrame best = null;
            // Starting at -1 lets the first frame win even with zero area, and ties keep the
            // earlier frame because the comparison is strict. For frames of 16x16, 32x32 and
            // 256x256, the areas 256, 1024 and 65536 select the 256x256 frame. An icon with no
            // frames returns null.
            int bestArea = -1;
            foreach (BitmapFrame f in decoder.Frames)
            {
                int area = f.PixelWidth * f.PixelHeight;
                if (area > bestArea) { bestArea = area; best = f; }
            }
            return best;
        }

        /// <summary>Only reached if the icon resource cannot be loaded;
        /// rendered in code so nothing extra is deployed.</summary>
        private static ImageSource MakeFallback()
        {
            Border card = new Border
            {
                Width = 32,
                Height = 32,
                CornerRadius = new CornerRadius(6),
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2563EB")),
                Child = new TextBlock
                {
                    Text = "X",
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.Bold,
                    FontSize = 16,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            // Measure and Arrange lay out the detached Border at 32x32; without a layout pass it
            // would have no size and render nothing.
            card.Measure(new Size(32, 32));
            card.Arrange(new Rect(0, 0, 32, 32));
            // At 96 DPI one device-independent unit equals one pixel, so the 32x32 layout fills
            // the 32x32 bitmap exactly.
            RenderTargetBitmap bmp = new RenderTargetBitmap(32, 32, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(card);
            bmp.Freeze();
            return bmp;
        }
    }
}

/*
 * Draws a bitmap shifted in brightness by an amount taken from a gray brush. It rebuilds a cached
 * ViewSource when either the Source or the Gray property changes. UpdateViewSource makes the
 * shifted copy, UpdateSize sets the logical size from the pixel size and a static DPI factor, and
 * OnRender draws the cached copy. Init must run once after the main window exists; until then
 * dpiRate is 0, so Width becomes 0 and nothing is drawn.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Zalvovex.Core;
using System.Security.Policy;
using System.IO;

namespace Zalvovex
{
	public class GrayImage : FrameworkElement
	{
		public static readonly DependencyProperty GrayProperty = DependencyProperty.Register(
			"Gray",
			typeof(SolidColorBrush),
			typeof(GrayImage),
			new PropertyMetadata(null, GrayImage.GrayPropertyChangedCallback));

		public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(
			"Source",
			typeof(ImageSource),
			typeof(GrayImage),
			new PropertyMetadata(null, GrayImage.SourcePropertyChangedCallback));

		private int pixelWidth;
		private int pixelHeight;
		/// <summary>
		/// Shared by every instance and set only by Init, from the main window's horizontal DPI.
		/// </summary>
		private static double dpiRate;
		/// <summary>
		/// Stays 1.0 in the code shown, so the logical size is the pixel size times dpiRate.
		/// </summary>
		private double viewScale = 1.0;

		public static void GrayPropertyChangedCallback(DependencyObject de, DependencyPropertyChangedEventArgs es)
		{
			// The copy is rebuilt only once a Source exists.
			GrayImage image = de as GrayImage;
			if (image.Source != null)
				image.UpdateViewSource();
		}

		public static void SourcePropertyChangedCallback(DependencyObject de, DependencyPropertyChangedEventArgs es)
		{
			// The copy is rebuilt only when Gray is set, but the size is updated in every case. A
			// null source, or one that is not a BitmapSource, gives a size of 0 by 0.
			GrayImage image = de as GrayImage;
			int pixW, pixH;
			BitmapSource source = es.NewValue as BitmapSource;

			if (source != null)
			{
				pixW = source.PixelWidth;
				pixH = source.PixelHeight;

				if (image.Gray != null)
				{
					image.UpdateViewSource();
				}
			}
			else
			{
				pixW = 0;
				pixH = 0;
			}
			image.UpdateSize(pixW, pixH);
		}

		public BitmapSource Source
		{
			get { return (BitmapSource)GetValue(SourceProperty); }
			set { SetValue(SourceProperty, value); }
		}

		public SolidColorBrush Gray
		{
			get { return (SolidColorBrush)GetValue(GrayProperty); }
			set { SetValue(GrayProperty, value); }
		}

		public BitmapSource ViewSource { get; set; }

		public void UpdateViewSource()
		{
			// Only the brush's red channel is read. For example, R = 133 gives +10 and R = 113
			// gives -10.
			int offset = this.Gray.Color.R - 123;
			BitmapSource source = this.Source;
			// Other formats are converted first, so the loop below always has 4 bytes per pixel.
			if (source.Format != PixelFormats.Bgra32)
				source = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
			byte[] buffer = new byte[source.PixelWidth * source.PixelHeight * source.Format.BitsPerPixel / 8];
			// The stride is width times 4 bytes, because the source is in Bgra32 at this point.
			source.CopyPixels(buffer, source.PixelWidth * source.Format.BitsPerPixel / 8, 0);
			// Bgra32 has 4 bytes per pixel, and rows are copied with no padding.
			for (int i = 0; i < source.PixelWidth * source.PixelHeight; i++)
			{
				// 須注意buffer型態是沒有正負號的byte
				buffer[i * 4] = (byte)Math.Max(0, Math.Min(buffer[i * 4] + offset, 255));
				// Blue, green and red are each shifted and clamped to 0..255, so 250 + 10 stays
				// 255. The alpha byte at offset 3 is not changed.
				buffer[i * 4 + 1] = (byte)Math.Max(0, Math.Min(buffer[i * 4 + 1] + offset, 255));
				buffer[i * 4 + 2] = (byte)Math.Max(0, Math.Min(buffer[i * 4 + 2] + offset, 255));
			}
			this.ViewSource = BitmapSource.Create(source.PixelWidth, source.PixelHeight, 96, 96, source.Format, null, buffer, source.PixelWidth * source.Format.BitsPerPixel / 8);
			// Requests a new OnRender, so the new ViewSource is drawn.
			base.InvalidateVisual();
		}

		public static void Init()
		{
			// Requires Application.Current.MainWindow to have a window handle.
			IntPtr hwnd = new WindowInteropHelper(Application.Current.MainWindow).Handle;
			System.Drawing.Graphics graphics = System.Drawing.Graphics.FromHwnd(hwnd);
			// At 144 dpi this gives 96 / 144, about 0.667, so a 300-pixel-wide image is 200 units
			// wide and maps to 300 device pixels.
			dpiRate = 96 / graphics.DpiX;
			graphics.Dispose();
		}

		public GrayImage()
		{
			RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.NearestNeighbor);
		}

		public GrayImage(BitmapSource source)
		{
			RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.NearestNeighbor);
			this.Source = source;
		}

		public void UpdateSize(int pixW, int pixH)
		{
			this.pixelWidth = pixW;
			this.pixelHeight = pixH;
			// Width and Height here are the logical size used by OnRender; a 0 result turns
			// drawing off.
			Width = pixelWidth * viewScale * dpiRate;
			Height = pixelHeight * viewScale * dpiRate;
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			// The Width check skips drawing before Init or for an empty source.
			if (Source != null && Width > 0)
			{
				drawingContext.DrawImage(ViewSource, new Rect(0, 0, Width, Height));
			}
		}
	}
}

/*
 * Stores an image as a flat, row-major array of Ipt values, width times height long. It renders
 * that array to a 96 dpi Bgr32 bitmap by converting each pixel to sRGB.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Zalvovex.Core
{
	public class IptImage
	{
		private Ipt[] iptData;

		public int Width { get; set; }
		public int Height { get; set; }

		public IptImage(int width, int height)
		{
			Width = width;
			Height = height;
			iptData = new Ipt[width * height];
		}

		public Ipt[] GetIptData()
		{
			return iptData;
		}

		/// <summary>
		/// 輸出BGR32格式的影像
		/// </summary>
		public BitmapSource ToBgr32()
		{
			byte[] pixels = new byte[Width * Height * 4];
			// The fourth byte of each pixel is left at 0; the Bgr32 format does not use it.
			for (int i = 0; i < Width * Height; i++)
			{
				var rgb = iptData[i].ToXyz65().ToSrgb();
				int j = i * 4;
				pixels[j] = rgb.B8;
				pixels[j + 1] = rgb.G8;
				pixels[j + 2] = rgb.R8;
			}
			return BitmapSource.Create(Width, Height, 96, 96, PixelFormats.Bgr32, null, pixels, Width * 4);
		}
	}
}

/*
 * Holds an RGB image as a flat float array of three values per pixel in row-major order, and runs
 * the photo pipeline on it: loading, resampling with per-channel scaling, rotation and the
 * trapezia, saddle and vignette remaps, haze estimation, and the colour and tone adjustments that
 * produce an output bitmap. The static Init must run before the decoding and bicubic resampling
 * code, because those read the lookup tables it builds. Create decodes a raw file through
 * DllProxy.ReadRaw or any other image through WPF, and both Create and Resize cache their results
 * in ObjectPool under hash keys. FillDepth writes the Depth map and the Atmosphere value that the
 * haze step of GetEffect reads, so it has to run before GetEffect is called with a positive haze.
 * GetEffect works band by band over rows, converts each band to IPT, applies the adjustments there
 * and encodes the result as 8-bit or 16-bit output.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace Zalvovex.Core
{
    /// <summary>
    /// Instances come only from Create and Resize through the private constructor; Data holds Width
    /// × Height × 3 floats with red at offset 0, green at 1 and blue at 2 of each pixel, and Depth,
    /// once filled, holds one float per pixel in the same row-major order.
    /// </summary>
    public class FloatImage
    {
        /// <summary>
        /// Number of fractional steps into which the bicubic weight table divides the gap between
        /// two source pixels; a fraction f picks row (int)(f × 500), whose four weights start at
        /// row × 4, so f = 0.37 reads entries 740 to 743.
        /// </summary>
        const int BicubicNumber = 500;
        const float BicubicNumberF = 500.0f;
        const double ColorBaseOffset = 0.3;

        /// <summary>
        /// Decode tables for 8-bit samples, indexed by the stored code value 0–255 and giving a
        /// value in [0, 1] after the curve of each colour space; Linear256Table is the identity i /
        /// 255.
        /// </summary>
        private static float[] Srgb256Table;
        private static float[] AdobeRgb256Table;
        private static float[] ProRgb256Table;
        private static float[] Linear256Table;
        /// <summary>
        /// Same four curves at 16-bit resolution, indexed directly by the ushort sample 0–65535.
        /// </summary>
        private static float[] Srgb65536Table;
        private static float[] AdobeRgb65536Table;
        private static float[] ProRgb65536Table;
        private static float[] Linear65536Table;
        /// <summary>
        /// 500 rows of four bicubic weights, one row per fractional offset, filled by Init and read
        /// by the bicubic branch of Resize.
        /// </summary>
        private static float[] BicubicTable;
        /// <summary>
        /// Pixel buffer in R, G, B order; GetData hands out this same array.
        /// </summary>
        private float[] Data;
        /// <summary>
        /// Null until FillDepth allocates it; the haze step of GetEffect indexes it by image row
        /// and column.
        /// </summary>
        private float[] Depth;

        /// <summary>
        /// Builds every lookup table; the FillDataBits methods and the bicubic branch of Resize
        /// index these static arrays without checking them, so a call there before Init throws
        /// NullReferenceException. Calling it again rebuilds identical values.
        /// </summary>
        public static void Init()
        {
            Srgb256Table = new float[256];
            AdobeRgb256Table = new float[256];
            ProRgb256Table = new float[256];
            Linear256Table = new float[256];

            Srgb65536Table = new float[65536];
            AdobeRgb65536Table = new float[65536];
            ProRgb65536Table = new float[65536];
            Linear65536Table = new float[65536];

            BicubicTable = new float[BicubicNumber * 4];

            for (int i = 0; i < 256; i++)
            {
                double d = i / 255.0;
                // sRGB decoding: a linear segment below 0.04045 and the 2.4 power curve above it;
                // code 128 (d ≈ 0.502) decodes to about 0.216.
                Srgb256Table[i] = (float)(d < 0.04045 ? d / 12.92 : Math.Pow((d + 0.055) / (1 + 0.055), 2.4));
                // The AdobeRgb curve is the pure power 563/256 ≈ 2.1992 with no linear segment;
                // code 128 decodes to about 0.220.
                AdobeRgb256Table[i] = (float)Math.Pow(d, 563.0 / 256.0);
                // The ProRgb curve is linear d / 16 below 0.031248 and the power 1.8 above it.
                ProRgb256Table[i] = (float)(d < 0.031248 ? d / 16.0 : Math.Pow(d, 1.8));
                // Identity table, selected by the Gray8 value, which Create also passes for cache
                // files.
                Linear256Table[i] = (float)d;
            }

            // The same formulas for 16-bit samples; with 65536 entries every ushort value has its
            // own slot, so no interpolation is needed.
            for (int i = 0; i < 65536; i++)
            {
                double d = i / 65535.0;
                Srgb65536Table[i] = (float)(d < 0.04045 ? d / 12.92 : Math.Pow((d + 0.055) / (1 + 0.055), 2.4));
                AdobeRgb65536Table[i] = (float)Math.Pow(d, 563.0 / 256.0);
                ProRgb65536Table[i] = (float)(d < 0.031248 ? d / 16.0 : Math.Pow(d, 1.8));
                Linear65536Table[i] = (float)d;
            }

            // For each of the 500 fractional offsets tv = i / 500, the four weights of the taps
            // around the sample position are evaluated once here instead of per pixel in Resize.
            for (int i = 0; i < BicubicNumber; i++)
            {
                double tv = i / (double)BicubicNumber;
                for (int j = 0; j < 4; j++)
                {
                    // Entry j weights the source sample j − 1 positions from the truncated
                    // position, at signed distance j − 1 − tv; for tv = 0 the distances −1, 0, 1,
                    // 2 give weights 0, 1, 0, 0, so a position exactly on a pixel copies that
                    // pixel unchanged.
                    BicubicTable[i * 4 + j] = (float)KernelGeneralizedCubic(j - 1.0 - tv, -0.75);
                }
            }
        }

        /// <summary>
        /// Piecewise cubic convolution kernel with free parameter av (Init passes −0.75): one cubic
        /// for |x| &lt; 1, another for 1 ≤ |x| &lt; 2 and zero beyond, so each interpolated value
        /// draws on four taps per axis. Both pieces are 0 at |x| = 1 and the kernel is 1 at x = 0.
        /// </summary>
        private static double KernelGeneralizedCubic(double tv, double av)
        {
            double absX = tv > 0 ? tv : -tv;
            double absXsqr = absX * absX;

            if (absX < 1)
            {
                return (av + 2) * absXsqr * absX - (av + 3) * absXsqr + 1;
            }
            else if (absX < 2)
            {
                return av * absXsqr * absX - 5 * av * absXsqr + 8 * av * absX - 4 * av;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Pixel dimensions; FillDataBits8 and FillDataBits16 size Data from them, so they must be
        /// set before either is called, as Create does.
        /// </summary>
        public int Width { get; set; }

        public int Height { get; set; }

        /// <summary>
        /// Returns the live pixel array, not a copy; writing into it changes this instance, which
        /// ObjectPool may also hand to later callers of Create or Resize.
        /// </summary>
        public float[] GetData()
        {
            return Data;
        }

        /// <summary>
        /// Returns the live depth array, or null before FillDepth has run.
        /// </summary>
        public float[] GetDepth()
        {
            return Depth;
        }

        /// <summary>
        /// Atmospheric light level for the haze step of GetEffect; FillDepth sets it from its
        /// argument or from its own estimate.
        /// </summary>
        public double Atmosphere { get; set; }

        /// <summary>
        /// Depth is allocated at the start of FillDepth, so this turns true before the map has been
        /// computed.
        /// </summary>
        public bool IsFillDepth
        {
            get { return Depth != null; }
        }

        /// <summary>
        /// Private so that every instance is built by Create or Resize, which fill Data and
        /// register the result in ObjectPool.
        /// </summary>
        private FloatImage() { }

        /// <summary>
        /// Loads the file described by cInfo into float RGB, or returns the instance already cached
        /// under cInfo.FileHashCode. Raw files are read by DllProxy.ReadRaw straight into Data at
        /// cInfo's dimensions, files of type None throw, and every other type is decoded through
        /// WPF and converted with the decode table chosen from cInfo.Profiles, or the identity
        /// table when cInfo.IsCache is set. The result is cached only after decoding succeeds.
        /// </summary>
        public static FloatImage Create(CameraInfo cInfo, bool isFast, bool writeCamMul)
        {
            // A cache hit returns at once and the key is the file hash alone, so isFast and
            // writeCamMul have no effect after the first load of a file.
            if (ObjectPool.Get(cInfo.FileHashCode) is FloatImage FloatData) return FloatData;
            FloatData = new FloatImage();
            var fileType = Tool.GetTypeByFileName(cInfo.FullName);
            switch (fileType)
            {
                case PhotoFileType.Raw:
                    FloatData.Width = cInfo.Width;
                    FloatData.Height = cInfo.Height;
                    // The buffer is sized from cInfo before reading and the reader writes through
                    // a raw pointer into it, so those dimensions have to match the raw data being
                    // decoded.
                    FloatData.Data = new float[FloatData.Width * FloatData.Height * 3];
                    // With writeCamMul a new nine-float array is stored in cInfo and then pinned,
                    // so the values ReadRaw writes land in the array cInfo returns from GetCamMul;
                    // otherwise they go into a local array that is dropped afterwards.
                    if (writeCamMul)
                    {
                        cInfo.SetCamMul(new float[9]);
                        unsafe
                        {
                            // fixed pins both managed arrays so the garbage collector cannot move
                            // them while the native reader holds their addresses; the pointers are
                            // valid only inside this block.
                            fixed (float* buf = FloatData.Data, camMul = cInfo.GetCamMul())
                            {
                                // The argument array is passed in command-line form, with the
                                // value after "-q" set to "0" when isFast is true and "3"
                                // otherwise, and the file path last.
                                DllProxy.ReadRaw(new string[] { "dr", "+M", "-w", "-W", "-o", "5", "-4", "-q", (isFast ? "0" : "3"), cInfo.FullName },
                                    null, null, buf, camMul, null, null, null, null, null, null, null, null, null, null, null);
                            }
                        }
                    }
                    else
                    {
                        var camMul = new float[9];
                        unsafe
                        {
                            fixed (float* buf = FloatData.Data, camMulPtr = camMul)
                            {
                                DllProxy.ReadRaw(new string[] { "dr", "+M", "-w", "-W", "-o", "5", "-4", "-q", (isFast ? "0" : "3"), cInfo.FullName },
                                    null, null, buf, camMulPtr, null, null, null, null, null, null, null, null, null, null, null);
                            }
                        }
                    }
                    break;
                // Files whose name maps to no photo type are rejected before anything is cached.
                case PhotoFileType.None:
                    throw new FileFormatException("Don't photo file. " + cInfo.FullName);
                default:
                    BitmapMetadata metaInfo;
                    // The stream stays open until every pixel is copied, which the non-sRGB branch
                    // needs because BitmapCacheOption.None reads pixels from the file on demand.
                    using (FileStream fileAsStream = new FileStream(cInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        BitmapSource photo;
                        // sRGB files are decoded with default options, and anything not already in
                        // one of the five 8-bit layouts listed is converted to Bgr32, so 16-bit
                        // and Gray8 sources end up in the 32-bit branch below for this profile.
                        if (cInfo.Profiles == ColorSpace.Srgb)
                        {
                            photo = BitmapFrame.Create(fileAsStream);
                            metaInfo = (BitmapMetadata)photo.Metadata;
                            if (photo.Format != PixelFormats.Bgr24 && photo.Format != PixelFormats.Rgb24 && photo.Format != PixelFormats.Bgr32 && photo.Format != PixelFormats.Bgra32 && photo.Format != PixelFormats.Pbgra32)
                            {
                                photo = new FormatConvertedBitmap(photo, PixelFormats.Bgr32, null, 1);
                            }
                        }
                        else
                        {
                            // For the other profiles the stored pixel format is kept and the
                            // embedded profile ignored, so the unaltered code values reach the
                            // decode table chosen from cInfo.Profiles; BitmapCreateOptions.None is
                            // zero and adds nothing to the flags.
                            photo = BitmapFrame.Create(fileAsStream, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile | BitmapCreateOptions.IgnoreImageCache | BitmapCreateOptions.None, BitmapCacheOption.None);
                            metaInfo = (BitmapMetadata)photo.Metadata;
                        }

                        // Dimensions come from the decoded frame here, whereas the raw branch
                        // takes them from cInfo.
                        FloatData.Width = photo.PixelWidth;
                        FloatData.Height = photo.PixelHeight;

                        cInfo.SetValue(metaInfo);

                        // When Macro.HelpData has text entries for this file name, the photo is
                        // redrawn with those texts on top into a Pbgra32 bitmap of the same pixel
                        // size, which then goes through the 32-bit branch below.
                        if (Macro.HelpData.ContainsKey(Path.GetFileName(cInfo.FullName)))
                        {
                            var dv = new DrawingVisual();
                            var dc = dv.RenderOpen();
                            // Drawing coordinates are device-independent units; with the target
                            // DPI set to 96 × Tool.DpiRatio one unit covers Tool.DpiRatio pixels,
                            // and the rectangle size is taken from Tool.GetLogicSize of the pixel
                            // dimensions.
                            dc.DrawImage(photo, new Rect(0, 0, Tool.GetLogicSize(photo.PixelWidth), Tool.GetLogicSize(photo.PixelHeight)));
                            foreach (var ht in Macro.HelpData[Path.GetFileName(cInfo.FullName)])
                            {
                                dc.DrawText(ht.Text, ht.TextPoint);
                            }
                            dc.Close();
                            var rt = new RenderTargetBitmap(photo.PixelWidth, photo.PixelHeight, 96.0 * Tool.DpiRatio, 96.0 * Tool.DpiRatio, PixelFormats.Pbgra32);
                            rt.Render(dv);
                            rt.Freeze();
                            photo = rt;
                        }

                        // Each branch copies packed rows, stride = PixelWidth × bytes per pixel,
                        // into a managed array and passes the element offsets of red, green and
                        // blue inside one pixel; Bgr24 stores blue first, so red is at offset 2.
                        if (photo.Format == PixelFormats.Bgr24)
                        {
                            byte[] array = new byte[photo.PixelWidth * photo.PixelHeight * (photo.Format.BitsPerPixel / 8)];
                            photo.CopyPixels(array, photo.PixelWidth * (photo.Format.BitsPerPixel / 8), 0);
                            // Cache files select Gray8, which FillDataBits8 maps to the identity
                            // table, so their stored values are used without a decode curve.
                            FloatData.FillDataBits8(3, array, 2, 1, 0, cInfo.IsCache ? ColorSpace.Gray8 : cInfo.Profiles);
                        }
                        else if (photo.Format == PixelFormats.Rgb24)
                        {
                            byte[] array = new byte[photo.PixelWidth * photo.PixelHeight * (photo.Format.BitsPerPixel / 8)];
                            photo.CopyPixels(array, photo.PixelWidth * (photo.Format.BitsPerPixel / 8), 0);
                            FloatData.FillDataBits8(3, array, 0, 1, 2, cInfo.IsCache ? ColorSpace.Gray8 : cInfo.Profiles);
                        }
                        else if (photo.Format == PixelFormats.Bgr32 || photo.Format == PixelFormats.Bgra32 || photo.Format == PixelFormats.Pbgra32)
                        {
                            byte[] array = new byte[photo.PixelWidth * photo.PixelHeight * (photo.Format.BitsPerPixel / 8)];
                            photo.CopyPixels(array, photo.PixelWidth * (photo.Format.BitsPerPixel / 8), 0);
                            FloatData.FillDataBits8(4, array, 2, 1, 0, cInfo.IsCache ? ColorSpace.Gray8 : cInfo.Profiles);
                        }
                        else if (photo.Format == PixelFormats.Rgb48)
                        {
                            ushort[] array = new ushort[photo.PixelWidth * photo.PixelHeight * (photo.Format.BitsPerPixel / 16)];
                            photo.CopyPixels(array, photo.PixelWidth * (photo.Format.BitsPerPixel / 8), 0);
                            FloatData.FillDataBits16(3, array, 0, 1, 2, cInfo.IsCache ? ColorSpace.Gray8 : cInfo.Profiles);
                        }
                        else if (photo.Format == PixelFormats.Rgba64 || photo.Format == PixelFormats.Prgba64)
                        {
                            ushort[] array = new ushort[photo.PixelWidth * photo.PixelHeight * (photo.Format.BitsPerPixel / 16)];
                            photo.CopyPixels(array, photo.PixelWidth * (photo.Format.BitsPerPixel / 8), 0);
                            FloatData.FillDataBits16(4, array, 0, 1, 2, cInfo.IsCache ? ColorSpace.Gray8 : cInfo.Profiles);
                        }
                        else if (photo.Format == PixelFormats.Gray8)
                        {
                            byte[] array = new byte[photo.PixelWidth * photo.PixelHeight * (photo.Format.BitsPerPixel / 8)];
                            photo.CopyPixels(array, photo.PixelWidth * (photo.Format.BitsPerPixel / 8), 0);
                            FloatData.FillDataBits8(1, array, 0, 0, 0, cInfo.IsCache ? ColorSpace.Gray8 : cInfo.Profiles);
                        }
                        else
                        {
                            throw new BadImageFormatException("Photo file format error.");
                        }
                    }
                    break;
            }

            // Both success paths reach this point; an exception above leaves nothing in the pool.
            ObjectPool.Add(cInfo.FileHashCode, FloatData);
            return FloatData;
        }

        /// <summary>
        /// Replaces Data with a new Width × Height × 3 array converted from packed source samples:
        /// step is the number of elements per source pixel and the three offsets locate red, green
        /// and blue inside one pixel. Unknown colour spaces fall back to the sRGB table. For a
        /// Bgra32 pixel at x = 2, y = 1 in a 4-pixel-wide image the source starts at (4 + 2) × 4 =
        /// 24 and the target at 18, with red read from byte 26.
        /// </summary>
        public void FillDataBits8(int step, byte[] array, int rOffset, int gOffset, int bOffset, ColorSpace icc)
        {
            float[] table;
            switch (icc)
            {
                case ColorSpace.Srgb:
                    table = Srgb256Table;
                    break;
                case ColorSpace.AdobeRgb:
                    table = AdobeRgb256Table;
                    break;
                case ColorSpace.ProRgb:
                    table = ProRgb256Table;
                    break;
                case ColorSpace.Gray8:
                    table = Linear256Table;
                    break;
                default:
                    table = Srgb256Table;
                    break;
            }
            Data = new float[Width * Height * 3];
            // Each row writes only its own slice of Data, so rows can run concurrently without
            // locking.
            ParallelHelper.For(0, Height, y =>
            {
                int yOffset = y * Width;
                for (int x = 0; x < Width; x++)
                {
                    int sourceOffset = (yOffset + x) * step;
                    int targetOffset = (yOffset + x) * 3;
                    Data[targetOffset + 2] = table[array[sourceOffset + bOffset]];
                    Data[targetOffset + 1] = table[array[sourceOffset + gOffset]];
                    Data[targetOffset] = table[array[sourceOffset + rOffset]];
                }
            });
        }

        /// <summary>
        /// 16-bit counterpart of FillDataBits8: each ushort sample indexes a 65536-entry table
        /// directly, with the same layout rules and the same sRGB fallback.
        /// </summary>
        void FillDataBits16(int step, ushort[] array, int rOffset, int gOffset, int bOffset, ColorSpace ICC)
        {
            float[] table;
            switch (ICC)
            {
                case ColorSpace.Srgb:
                    table = Srgb65536Table;
                    break;
                case ColorSpace.AdobeRgb:
                    table = AdobeRgb65536Table;
                    break;
                case ColorSpace.ProRgb:
                    table = ProRgb65536Table;
                    break;
                case ColorSpace.Gray8:
                    table = Linear65536Table;
                    break;
                default:
                    table = Srgb65536Table;
                    break;
            }
            Data = new float[Width * Height * 3];
            ParallelHelper.For(0, Height, y =>
            {
                int yOffset = y * Width;
                for (int x = 0; x < Width; x++)
                {
                    int sourceOffset = (yOffset + x) * step;
                    int targetOffset = (yOffset + x) * 3;
                    Data[targetOffset] = table[array[sourceOffset + rOffset]];
                    Data[targetOffset + 1] = table[array[sourceOffset + gOffset]];
                    Data[targetOffset + 2] = table[array[sourceOffset + bOffset]];
                }
            });
        }

        /// <summary>
        /// Fits the image inside maxWidth × maxHeight without enlarging it: scale is the larger of
        /// the two ratios but never below 1, and the target size is truncated. For 6000 × 4000 into
        /// 1500 × 1500 the ratios are 4 and 2.67, so the result is 1500 × 1000; an image already
        /// inside the box gets scale 1.
        /// </summary>
        public FloatImage Resize(int maxWidth, int maxHeight)
        {
            var scale = Math.Max(Math.Max(Width / (double)maxWidth,
                                Height / (double)maxHeight), 1);
            var width = (int)(Width / scale);
            var height = (int)(Height / scale);
            // Zero shifts, offsets and rotation with 1 for trapezia, horTrapezia, saddle and
            // vignette switch every correction off, so the full Resize takes its fast averaging
            // path for scale > 1 or its plain copy for scale 1.
            return Resize(0, 0, 0, 0, 0, width, height, scale, 0, 1, 1, 1, 1, 1);
        }

        /// <summary>
        /// Finds black and white points from a 32768-bin histogram that counts the R, G and B
        /// samples of every pixel separately, and returns them as (min, max) fractions of full
        /// scale. Each end is the first bin, scanning inward, where the running count exceeds 0.5 %
        /// of the pixel count; with three samples per pixel that clips about a sixth of a percent
        /// of all samples. Values must lie in [0, 1], because v lands in bin (int)(v × 32767).
        /// </summary>
        public Point CreateAutoBlackExposure()
        {
            int[] his = new int[32768];
            float maxV = float.MinValue;
            float minV = float.MaxValue;

            int widthX3 = Width * 3;
            ParallelHelper.For(0, Height, y =>
            {
                int yOffset = y * widthX3;
                for (int x = 0; x < widthX3; x += 3)
                {
                    int temp = yOffset + x;
                    int r = (int)(Data[temp] * 32767);
                    int g = (int)(Data[temp + 1] * 32767);
                    int b = (int)(Data[temp + 2] * 32767);
                    // Rows may run concurrently and share the histogram, so each increment is
                    // atomic.
                    Interlocked.Increment(ref his[r]);
                    Interlocked.Increment(ref his[g]);
                    Interlocked.Increment(ref his[b]);
                    maxV = Math.Max(Math.Max(maxV, Data[temp]), Math.Max(Data[temp + 1], Data[temp + 2]));
                    minV = Math.Min(Math.Min(minV, Data[temp]), Math.Min(Data[temp + 1], Data[temp + 2]));
                }
            });
            // For 4000 × 3000 pixels the limit is 60000 samples.
            int limit = Width * Height * 5 / 1000;

            int n = 0;
            int i;
            for (i = 0; i < 32768; i++)
            {
                n += his[i];
                if (n > limit) break;
            }
            // For an empty image no bin exceeds the limit and the loop leaves i at 32768.
            double min = i / 32767.0;

            limit = Width * Height * 5 / 1000;

            n = 0;
            // The white point is found the same way, scanning down from the top bin.
            for (i = 32767; i >= 0; i--)
            {
                n += his[i];
                if (n > limit) break;
            }
            double max = i / 32767.0;

            return new Point(min, max);
        }

        /// <summary>
        /// Averages R, G and B over the inclusive rectangle x1..x2, y1..y2 with no clamping, so the
        /// corners must lie inside the image with x1 ≤ x2 and y1 ≤ y2; for x1 = 10, x2 = 12, y1 =
        /// 5, y2 = 6 the divisor is 3 × 2 = 6 pixels.
        /// </summary>
        public RawRgb GetRangePixel(int x1, int y1, int x2, int y2)
        {
            double rc = 0, gc = 0, bc = 0;
            for (int y = y1; y <= y2; y++)
            {
                int yOffset = y * Width * 3;
                for (int x = x1; x <= x2; x++)
                {
                    int offset = yOffset + x * 3;
                    rc += Data[offset];
                    gc += Data[offset + 1];
                    bc += Data[offset + 2];
                }
            }
            double scale = (y2 - y1 + 1) * (x2 - x1 + 1);
            return new RawRgb(rc / scale, gc / scale, bc / scale);
        }

        /// <summary>
        /// Builds a haze depth map using the dark-channel prior and guided-filter refinement. The
        /// result is 1 − t, remapped to [0.1, 1]. inputAtmosphere = NaN estimates the atmospheric light,
        /// and any other value is used directly.
        /// </summary>
        public void FillDepth(double inputAtmosphere, double fitScale)
        {

            // The patch radius scales with the shorter side: for 4000 × 3000 at fitScale 1, 3000 /
            // 25 = 120, (120 − 1) / 2 = 59.5, which Math.Round takes to the even 60, giving a
            // 121-pixel patch and a guided-filter radius of 120; small images still get radius 1.
            int patchRadius = Math.Max(1, (int)Math.Round(((Math.Min(Width, Height) / (25.0 * fitScale)) - 1) / 2));
            int patchSide = (patchRadius * 2) + 1;
            // Negative offset −(patchRadius + 1) from the pixel being scanned back to the centre
            // of the window that ends just before it: at x = 121 with radius 60 the window 0..120
            // is complete and its minimum goes to x = 60.
            int patchRadius_Side = patchRadius - patchSide;
            int filterRadius = patchRadius * 2;

            float[] tempArray;
            // Depth first holds the per-pixel channel minimum, then the patch minimum, then 1 −
            // value / Atmosphere, and finally the refined map; tempArray carries the intermediate
            // stages between these passes.
            Depth = new float[Width * Height];

            ParallelHelper.For(0, Height, y =>
            {
                int yOffset = y * Width;
                for (int x = 0; x < Width; x++)
                {
                    int offset = (yOffset + x) * 3;
                    // Per-pixel minimum of the three channels, the input to the square patch
                    // minimum computed next.
                    Depth[yOffset + x] = Math.Min(Math.Min(Data[offset], Data[offset + 1]), Data[offset + 2]);
                }
            });

            // Receives the row minima of the horizontal pass, which the vertical pass reads back
            // into Depth; the guided filter later reuses it for its output.
            tempArray = new float[Width * Height];

            // Horizontal sliding minimum over patchSide pixels per row, using a monotone queue of
            // indices in lnw between head temp1 and tail temp2: values rise from head to tail, so
            // the head is the minimum of the window ending at the previous pixel, and an empty
            // queue means the previous pixel itself is that minimum. Each index is pushed and
            // popped at most once, so the cost does not grow with the patch size.
            ParallelHelper.For(0, Height, () => new int[Width], (y, lnw) =>
            {
                int yOffset = y * Width;
                int temp1 = 0;
                int temp2 = -1;
                for (int x = 1; x < Width; x++)
                {
                    int temp3 = yOffset + x;
                    int temp4 = temp3 - 1;
                    if (x >= patchSide)
                    {
                        // Once a full window lies behind the scan, its minimum is written at that
                        // window's centre.
                        tempArray[temp3 + patchRadius_Side] = temp2 >= temp1 ? Depth[lnw[temp1]] : Depth[temp4];
                    }
                    // On a rising step the previous pixel can still be the minimum of later
                    // windows, so it is queued; the head is dropped once the window has slid past
                    // it.
                    if (Depth[temp3] > Depth[temp4])
                    {
                        lnw[++temp2] = temp4;
                        if (temp3 == patchSide + lnw[temp1])
                        {
                            temp1++;
                        }
                    }
                    else
                    {
                        // On a falling or flat step, queued values larger than the current pixel
                        // can never be a minimum again and are popped from the tail, and an
                        // expired head is dropped; the loop ends when neither applies.
                        while (temp2 >= temp1)
                        {
                            if (Depth[temp3] < Depth[lnw[temp2]])
                            {
                                temp2--;
                                continue;
                            }
                            if (temp3 == patchSide + lnw[temp1])
                            {
                                temp1++;
                                continue;
                            }
                            break;
                        }
                    }
                }

                // The streamed pass only fills centres patchRadius through Width − patchRadius −
                // 2, so both borders are filled by direct search over the window clipped to the
                // row; with radius 60 and width 4000 that is columns 0..59 and 3939..3999.
                for (int x = 0; x < patchRadius; x++)
                {
                    int offsetT = yOffset + x;
                    var min = float.MaxValue;
                    for (int i = x - patchRadius; i <= x + patchRadius; i++)
                    {
                        if (i >= 0 && i < Width && min > Depth[yOffset + i])
                        {
                            min = Depth[yOffset + i];
                        }
                    }
                    tempArray[offsetT] = min;
                }
                for (int x = Width - patchRadius - 1; x < Width; x++)
                {
                    int offsetT = yOffset + x;
                    var min = float.MaxValue;
                    for (int i = x - patchRadius; i <= x + patchRadius; i++)
                    {
                        if (i >= 0 && i < Width && min > Depth[yOffset + i])
                        {
                            min = Depth[yOffset + i];
                        }
                    }
                    tempArray[offsetT] = min;
                }
                // The buffer from the initializer is returned for reuse; queue positions restart
                // at zero each row, so Width slots are enough.
                return lnw;
            });
            // Vertical pass of the same sliding minimum, one column per call, reading the row
            // minima from tempArray and writing the square-patch minimum back into Depth.
            // Positions step by Width, so height_Width and height_WidthR are the window length and
            // the centre offset counted in array elements.
            ParallelHelper.For(0, Width, () => new int[Height], (x, ln) =>
            {
                int height_Width = patchSide * Width;
                int height_WidthR = patchRadius_Side * Width;
                int temp1 = 0;
                int temp2 = -1;
                int temp4 = x - Width;
                for (int y = Width; y < Height * Width; y += Width)
                {
                    int temp3 = y + x;
                    int temp5 = y + temp4;
                    if (y >= height_Width)
                    {
                        Depth[temp3 + height_WidthR] = temp2 >= temp1 ? tempArray[ln[temp1]] : tempArray[temp5];
                    }
                    if (tempArray[temp3] > tempArray[temp5])
                    {
                        ln[++temp2] = temp5;
                        if (temp3 == height_Width + ln[temp1])
                        {
                            temp1++;
                        }
                    }
                    else
                    {
                        while (temp2 >= temp1)
                        {
                            if (tempArray[temp3] < tempArray[ln[temp2]])
                            {
                                temp2--;
                                continue;
                            }
                            if (temp3 == height_Width + ln[temp1])
                            {
                                temp1++;
                                continue;
                            }
                            break;
                        }
                    }
                }

                // Top and bottom border rows are filled by direct search, as in the horizontal
                // pass.
                for (int y = 0; y < patchRadius; y++)
                {
                    Depth[y * Width + x] = float.MaxValue;
                    for (int i = y - patchRadius; i <= y + patchRadius; i++)
                    {
                        if (i >= 0 && i < Height && Depth[y * Width + x] > tempArray[i * Width + x])
                        {
                            Depth[y * Width + x] = tempArray[i * Width + x];
                        }
                    }
                }
                for (int y = Height - patchRadius - 1; y < Height; y++)
                {
                    Depth[y * Width + x] = float.MaxValue;
                    for (int i = y - patchRadius; i <= y + patchRadius; i++)
                    {
                        if (i >= 0 && i < Height && Depth[y * Width + x] > tempArray[i * Width + x])
                        {
                            Depth[y * Width + x] = tempArray[i * Width + x];
                        }
                    }
                }
                return ln;
            });

            float rcpAtmo;
            int[] threadY;
            // NaN requests an estimate; any other value, zero included, is used as the atmospheric
            // light unchanged.
            if (double.IsNaN(inputAtmosphere))
            {
                // Histogram of patch-minimum values in 65536 bins; the value indexes the array
                // directly, so it is expected in [0, 1].
                int[] darkHis = new int[65536];
                ParallelHelper.For(0, Height, y =>
                {
                    int yOffset = y * Width;
                    for (int x = 0; x < Width; x++)
                    {
                        int p = (int)(Depth[yOffset + x] * 65535);
                        Interlocked.Increment(ref darkHis[p]);
                    }
                });
                // Scanning down from the brightest bin, p2 stops at the first bin where the
                // running count exceeds 0.2 % of the pixels, 24000 for 4000 × 3000; trap is that
                // bin's lower edge.
                int n = Width * Height / 500;
                int cn = 0;
                int p2;
                for (p2 = 65535; p2 >= 1; p2--)
                {
                    cn += darkHis[p2];
                    if (cn > n)
                    {
                        break;
                    }
                }
                float trap = (float)(p2 / 65535.0);
                // Pixels whose patch minimum is above trap are gathered with their own per-pixel
                // channel minimum as sort key and their Data offset as payload; the lock
                // serialises the shared write position, so their order depends on thread timing
                // until the sort.
                float[] atmoKey = new float[cn];
                int[] atmoIndex = new int[cn];
                int atmoP = 0;
                object lockObj = new object();
                ParallelHelper.For(0, Height, y =>
                {
                    int yOffset = y * Width;
                    for (int x = 0; x < Width; x++)
                    {
                        if (Depth[yOffset + x] > trap)
                        {
                            lock (lockObj)
                            {
                                int targetOffset = (yOffset + x) * 3;
                                atmoKey[atmoP] = Math.Min(Math.Min(Data[targetOffset], Data[targetOffset + 1]), Data[targetOffset + 2]);
                                atmoIndex[atmoP++] = targetOffset;
                            }
                        }
                    }
                });
                // Array.Sort reorders atmoIndex together with atmoKey, so afterwards the tail of
                // atmoIndex points at the candidates with the highest per-pixel minima.
                Array.Sort(atmoKey, atmoIndex);
                int key = (int)(atmoIndex.Length * 0.75);
                // The clamp keeps key a valid index for very short arrays; for 24010 entries key
                // is 18007 and the top 6003 pixels are averaged.
                key = Math.Max(0, Math.Min(key, atmoIndex.Length - 1));
                
                double rSum = 0;
                double gSum = 0;
                double bSum=0;
                for (int i = key; i < atmoIndex.Length; i++)
                {
                    int temp = atmoIndex[i];
                    rSum += Data[temp];
                    gSum += Data[temp + 1];
                    bSum += Data[temp + 2];
                }
                int atmoCount = atmoIndex.Length - key;
                // The atmospheric light is the smallest of the three channel means over those
                // pixels, a single grey level rather than a colour.
                Atmosphere = Math.Min(Math.Min(rSum / atmoCount, gSum / atmoCount), bSum / atmoCount);
            }
            else
            {
                Atmosphere = inputAtmosphere;
            }
            // Computed once so the next pass multiplies instead of dividing for every pixel.
            rcpAtmo = (float)(1 / Atmosphere);

            ParallelHelper.For(0, Height, y =>
            {
                int yOffset = y * Width;
                for (int x = 0; x < Width; x++)
                {
                    int offset2 = yOffset + x;
                    // Converts the patch minimum into 1 − value / Atmosphere: 0.3 with Atmosphere
                    // 0.9 gives 0.667, and values between 0 and Atmosphere map to results between
                    // 1 and 0.
                    Depth[offset2] = 1 - (Depth[offset2] * rcpAtmo);
                }
            });

            // Guided filter that smooths the map while following edges of the RGB image: for each
            // (2r + 1)² window, r = filterRadius, it solves a 3 × 3 system for coefficients a and
            // an offset b, box-averages those, and outputs mean(a) · pixel RGB + mean(b). Bands
            // come from GetThreadArray, each ending one row before the next band's start and the
            // last at Height − 1; a band allocates its own buffers and writes only its own rows of
            // tempArray.
            threadY = ParallelHelper.GetThreadArray(Height);
            ParallelHelper.For(0, threadY.Length, dimI =>
            {
                int startY = threadY[dimI];
                int endY = dimI < threadY.Length - 1 ? threadY[dimI + 1] - 1 : Height - 1;
                // Box averages divide by (2r + 1)²; with r = 120 that is 58081.
                float scale = (float)(1 / Math.Pow(filterRadius * 2 + 1, 2));
                // Ring of 2r + 2 rows of running 2D sums; the extra row is the one subtracted when
                // forming a window sum.
                int tempStride = filterRadius * 2 + 2;
                // Padded row length of the first ring, Width + 4r + 2 columns, so every window the
                // second box filter needs exists. With r = 120 and Width 4000 the array holds 242
                // × 4482 × 13 floats, about 56 MB per band.
                int tempOTemp = Width + filterRadius * 2 + filterRadius * 2 + 2;
                float[] temp = new float[tempStride * tempOTemp * 13];
                int tempOWidth = Width + filterRadius * 2 + 1;
                // Second ring of running sums for the four per-window values aR, aG, aB and b,
                // Width + 2r + 1 columns per row.
                float[] tempO = new float[tempStride * tempOWidth * 4];
                // tempp is the slot of the row being added and tempv the oldest slot, always one
                // ahead of tempp modulo the ring length; ptempv keeps the previous tempp, which
                // holds the row just above.
                int tempv = 0;
                int tempp = tempStride - 1;

                int bottomLimit = Height - 1;
                int rightLimit = Width - 1;
                int yDif = filterRadius * 2;
                int yDifp = yDif + 2;
                int yDifR = yDif + 1;
                // Starts 2r + 2 rows above the band, so both box filters hold full windows by the
                // time the first output row startY is reached 4r + 2 rows later; rows outside the
                // image are clamped to the edge rows.
                for (int pxStart = startY - (filterRadius * 2) - 2; pxStart <= endY + filterRadius * 2; pxStart++)
                {
                    int ptempv = tempp;
                    tempv++;
                    if (tempv > tempStride - 1) tempv = 0;
                    tempp++;
                    if (tempp > tempStride - 1) tempp = 0;
                    int clampY1 = Math.Min(bottomLimit, Math.Max(0, pxStart)) * Width;
                    // pindex and tempOPrevRow point one record before the previous row, so adding
                    // the current column's offset yields the previous row's record at column − 1.
                    int index = tempp * tempOTemp * 13;
                    int pindex = ptempv * tempOTemp * 13 - 13;
                    int tempOOldRow = tempv * tempOWidth * 4;
                    int tempONewRow = tempp * tempOWidth * 4;
                    int tempOPrevRow = ptempv * tempOWidth * 4 - 4;
                    for (int pnZ = 0; pnZ < tempOTemp; pnZ++)
                    {
                        // Padded column pnZ maps to image column pnZ − (2r + 2), clamped to the
                        // image, which repeats the edge pixels.
                        int cx2 = clampY1 + Math.Min(rightLimit, Math.Max(0, pnZ - yDifp));
                        int cx3 = cx2 * 3;
                        int currentOffset = pnZ * 13;
                        int tempOffsetCurrent = index + currentOffset;
                        int tempOffsetCurrentP = pindex + currentOffset;
                        float depthX = Depth[cx2];
                        float rx = Data[cx3];
                        float gx = Data[cx3 + 1];
                        float bx = Data[cx3 + 2];
                        // Each record holds the 13 quantities a colour guided filter needs: depth,
                        // the three channels, the six channel products and the three depth ×
                        // channel products.
                        temp[tempOffsetCurrent] = depthX;
                        // Channel order in this record is depth, B, G, R. The reads below depend
                        // on it: meanR reads slot 3, meanG slot 2, and meanB slot 1.
                        temp[tempOffsetCurrent + 1] = bx;
                        temp[tempOffsetCurrent + 2] = gx;
                        temp[tempOffsetCurrent + 3] = rx;
                        temp[tempOffsetCurrent + 4] = rx * rx;
                        temp[tempOffsetCurrent + 5] = rx * gx;
                        temp[tempOffsetCurrent + 6] = rx * bx;
                        temp[tempOffsetCurrent + 7] = gx * gx;
                        temp[tempOffsetCurrent + 8] = gx * bx;
                        temp[tempOffsetCurrent + 9] = bx * bx;
                        temp[tempOffsetCurrent + 10] = depthX * rx;
                        temp[tempOffsetCurrent + 11] = depthX * gx;
                        temp[tempOffsetCurrent + 12] = depthX * bx;
                        // Row and column sums are built in one sweep: the current record adds the
                        // horizontal sum at column − 1, and that column − 1 record, now final
                        // horizontally, then adds the previous row's value at column − 1, making
                        // it a full 2D running sum.
                        if (pnZ > 0)
                        {
                            temp[tempOffsetCurrent] += temp[tempOffsetCurrent - 13];
                            temp[tempOffsetCurrent - 13] += temp[tempOffsetCurrentP];
                            temp[tempOffsetCurrent + 1] += temp[tempOffsetCurrent - 12];
                            temp[tempOffsetCurrent - 12] += temp[tempOffsetCurrentP + 1];
                            temp[tempOffsetCurrent + 2] += temp[tempOffsetCurrent - 11];
                            temp[tempOffsetCurrent - 11] += temp[tempOffsetCurrentP + 2];
                            temp[tempOffsetCurrent + 3] += temp[tempOffsetCurrent - 10];
                            temp[tempOffsetCurrent - 10] += temp[tempOffsetCurrentP + 3];
                            temp[tempOffsetCurrent + 4] += temp[tempOffsetCurrent - 9];
                            temp[tempOffsetCurrent - 9] += temp[tempOffsetCurrentP + 4];
                            temp[tempOffsetCurrent + 5] += temp[tempOffsetCurrent - 8];
                            temp[tempOffsetCurrent - 8] += temp[tempOffsetCurrentP + 5];
                            temp[tempOffsetCurrent + 6] += temp[tempOffsetCurrent - 7];
                            temp[tempOffsetCurrent - 7] += temp[tempOffsetCurrentP + 6];
                            temp[tempOffsetCurrent + 7] += temp[tempOffsetCurrent - 6];
                            temp[tempOffsetCurrent - 6] += temp[tempOffsetCurrentP + 7];
                            temp[tempOffsetCurrent + 8] += temp[tempOffsetCurrent - 5];
                            temp[tempOffsetCurrent - 5] += temp[tempOffsetCurrentP + 8];
                            temp[tempOffsetCurrent + 9] += temp[tempOffsetCurrent - 4];
                            temp[tempOffsetCurrent - 4] += temp[tempOffsetCurrentP + 9];
                            temp[tempOffsetCurrent + 10] += temp[tempOffsetCurrent - 3];
                            temp[tempOffsetCurrent - 3] += temp[tempOffsetCurrentP + 10];
                            temp[tempOffsetCurrent + 11] += temp[tempOffsetCurrent - 2];
                            temp[tempOffsetCurrent - 2] += temp[tempOffsetCurrentP + 11];
                            temp[tempOffsetCurrent + 12] += temp[tempOffsetCurrent - 1];
                            temp[tempOffsetCurrent - 1] += temp[tempOffsetCurrentP + 12];
                        }
                    }

                    // The last column never gets the previous row added inside the sweep, so that
                    // is done here.
                    int lastZ = tempOTemp - 1;
                    for (int shift = 0; shift < 13; shift++)
                    {
                        temp[(tempp * tempOTemp + lastZ) * 13 + shift] += temp[(ptempv * tempOTemp + lastZ) * 13 + shift];
                    }

                    // Window sum from four corners of the running sums: newest row minus oldest
                    // row, at column rx + 2r + 1 minus column rx, covering 2r + 1 rows and 2r + 1
                    // columns.
                    for (int rx = 0; rx < tempOWidth; rx++)
                    {
                        int x0 = rx + yDifR;
                        int x3 = (tempp * tempOTemp + x0) * 13;
                        int x2 = (tempv * tempOTemp + x0) * 13;
                        int x1 = (tempp * tempOTemp + rx) * 13;
                        int x0x = (tempv * tempOTemp + rx) * 13;

                        float meanDepth = (temp[x3] - temp[x2] - temp[x1] + temp[x0x]) * scale;
                        float meanB = (temp[x3 + 1] - temp[x2 + 1] - temp[x1 + 1] + temp[x0x + 1]) * scale;
                        float meanG = (temp[x3 + 2] - temp[x2 + 2] - temp[x1 + 2] + temp[x0x + 2]) * scale;
                        float meanR = (temp[x3 + 3] - temp[x2 + 3] - temp[x1 + 3] + temp[x0x + 3]) * scale;
                        float meanRR = (temp[x3 + 4] - temp[x2 + 4] - temp[x1 + 4] + temp[x0x + 4]) * scale;
                        float meanRG = (temp[x3 + 5] - temp[x2 + 5] - temp[x1 + 5] + temp[x0x + 5]) * scale;
                        float meanRB = (temp[x3 + 6] - temp[x2 + 6] - temp[x1 + 6] + temp[x0x + 6]) * scale;
                        float meanGG = (temp[x3 + 7] - temp[x2 + 7] - temp[x1 + 7] + temp[x0x + 7]) * scale;
                        float meanGB = (temp[x3 + 8] - temp[x2 + 8] - temp[x1 + 8] + temp[x0x + 8]) * scale;
                        float meanBB = (temp[x3 + 9] - temp[x2 + 9] - temp[x1 + 9] + temp[x0x + 9]) * scale;
                        float meanDR = (temp[x3 + 10] - temp[x2 + 10] - temp[x1 + 10] + temp[x0x + 10]) * scale;
                        float meanDG = (temp[x3 + 11] - temp[x2 + 11] - temp[x1 + 11] + temp[x0x + 11]) * scale;
                        float meanDB = (temp[x3 + 12] - temp[x2 + 12] - temp[x1 + 12] + temp[x0x + 12]) * scale;
                        // Channel covariance matrix with 0.002 added to the diagonal, which keeps
                        // it invertible in flat windows where the variances are near zero.
                        float covRR = meanRR - (meanR * meanR) + 0.002f;
                        float covRG = meanRG - (meanR * meanG);
                        float covRB = meanRB - (meanR * meanB);
                        float covGG = meanGG - (meanG * meanG) + 0.002f;
                        float covGB = meanGB - (meanG * meanB);
                        float covBB = meanBB - (meanB * meanB) + 0.002f;
                        // Inverse determinant by cofactor expansion; a = (Σ + εI)⁻¹ · cov(I, p) is
                        // then formed from the symmetric adjugate, with the three depth–colour
                        // covariances pre-divided by the determinant.
                        float invDet = 1.0f / ((covRR * ((covGG * covBB) - (covGB * covGB))) + (covRG * ((covGB * covRB) - (covRG * covBB))) + (covRB * ((covRG * covGB) - (covGG * covRB))));
                        float covDRPerDet = (meanDR - (meanDepth * meanR)) * invDet;
                        float covDGPerDet = (meanDG - (meanDepth * meanG)) * invDet;
                        float covDBPerDet = (meanDB - (meanDepth * meanB)) * invDet;
                        float aR = (covDRPerDet * ((covGG * covBB) - (covGB * covGB))) + (covDGPerDet * ((covGB * covRB) - (covRG * covBB))) + (covDBPerDet * ((covRG * covGB) - (covGG * covRB)));
                        float aG = (covDRPerDet * ((covGB * covRB) - (covRG * covBB))) + (covDGPerDet * ((covRR * covBB) - (covRB * covRB))) + (covDBPerDet * ((covRG * covRB) - (covRR * covGB)));
                        float aB = (covDRPerDet * ((covRG * covGB) - (covGG * covRB))) + (covDGPerDet * ((covRG * covRB) - (covRR * covGB))) + (covDBPerDet * ((covRR * covGG) - (covRG * covRG)));

                        int sx2 = rx * 4;
                        int ttx = tempONewRow + sx2;
                        int pttx = tempOPrevRow + sx2;
                        tempO[ttx] = aR;
                        tempO[ttx + 1] = aG;
                        tempO[ttx + 2] = aB;
                        // Offset b = mean(p) − a · mean(I), stored after the three coefficients so
                        // the same four-corner sums average all four values.
                        tempO[ttx + 3] = meanDepth - (aR * meanR) - (aG * meanG) - (aB * meanB);
                        // The same lazy 2D running sum as in the first ring, over four values per
                        // record.
                        if (rx > 0)
                        {
                            tempO[ttx] += tempO[ttx - 4];
                            tempO[ttx - 4] += tempO[pttx];
                            tempO[ttx + 1] += tempO[ttx - 3];
                            tempO[ttx - 3] += tempO[pttx + 1];
                            tempO[ttx + 2] += tempO[ttx - 2];
                            tempO[ttx - 2] += tempO[pttx + 2];
                            tempO[ttx + 3] += tempO[ttx - 1];
                            tempO[ttx - 1] += tempO[pttx + 3];
                        }
                    }
                    int rWidthstp = tempOWidth - 1;

                    // Completes the last column of the coefficient sums, as for the first ring.
                    for (int shiftx = 0; shiftx < 4; shiftx++)
                    {
                        tempO[(tempp * tempOWidth + rWidthstp) * 4 + shiftx] += tempO[(ptempv * tempOWidth + rWidthstp) * 4 + shiftx];
                    }

                    // The coefficient windows added at this step are centred r rows above pxStart,
                    // and the second box spans the last 2r + 1 of them, so the output row at its
                    // centre is pxStart − 2r.
                    int finaly = pxStart - yDif;
                    if (finaly >= startY)
                    {
                        int offstep2 = finaly * Width * 3;
                        int offstep = yDifR * 4;
                        for (int finalx = 0; finalx < Width; finalx++)
                        {
                            int finalx2 = finalx * 4;
                            int pr1 = offstep + finalx2;
                            int runx = tempONewRow + pr1;
                            int runpx = tempONewRow + finalx2;
                            int prunx = tempOOldRow + pr1;
                            int prunpx = tempOOldRow + finalx2;
                            // These means average the coefficients of every window covering the
                            // pixel; multiplying by the pixel's own R, G and B from Data gives the
                            // filtered value.
                            float meanAR = (tempO[runx] - tempO[prunx] - tempO[runpx] + tempO[prunpx]) * scale;
                            float meanAG = (tempO[runx + 1] - tempO[prunx + 1] - tempO[runpx + 1] + tempO[prunpx + 1]) * scale;
                            float meanAB = (tempO[runx + 2] - tempO[prunx + 2] - tempO[runpx + 2] + tempO[prunpx + 2]) * scale;
                            float meanOffset = (tempO[runx + 3] - tempO[prunx + 3] - tempO[runpx + 3] + tempO[prunpx + 3]) * scale;
                            int boff = offstep2 + finalx * 3;
                            tempArray[finaly * Width + finalx] = (meanAR * Data[boff]) + (meanAG * Data[boff + 1]) + (meanAB * Data[boff + 2]) + meanOffset;
                        }
                    }
                }
            });
            // Final remap into [0.1, 1] for filter outputs in [0, 1]: 0.667 becomes 0.7 and 0
            // becomes 0.1, which keeps the divisor of the haze step at 0.1 or more when the output
            // is not negative.
            ParallelHelper.For(0, Height, y =>
            {
                int yOffset = y * Width;
                for (int x = 0; x < Width; x++)
                {
                    int offset2 = yOffset + x;
                    Depth[offset2] = 0.1f + tempArray[offset2] * 0.9f;
                }
            });
        }

        /// <summary>
        /// Encodes Data directly as an 8-bit Bgr24 bitmap by truncating value × 255, with no curve
        /// and no clamping, so values are expected in [0, 1]; 0.5 becomes 127. Red and blue are
        /// swapped into blue-first order for Bgr24, and the bitmap is frozen before it is returned.
        /// </summary>
        public BitmapSource CreateBitmapSource()
        {
            byte[] buf = new byte[Width * Height * 3];
            ParallelHelper.For(0, Height, y =>
            {
                int offset = y * Width;
                for (int x = 0; x < Width; x++)
                {
                    int sourceOffset = (offset + x) * 3;
                    buf[sourceOffset + 2] = (byte)(Data[sourceOffset + 0] * 255);
                    buf[sourceOffset + 1] = (byte)(Data[sourceOffset + 1] * 255);
                    buf[sourceOffset] = (byte)(Data[sourceOffset + 2] * 255);
                }
            });
            var res = BitmapSource.Create(Width, Height, 96, 96, PixelFormats.Bgr24, null, buf, Width * 3);
            res.Freeze();
            return res;
        }

        public BitmapSource GetEffect(double noise, double haze, double black, double exposure,
            bool isCorr, double[,] cat, double[] rgb2Lms, double[,] style,
            double blurRadius, double blurDetail, double usmAmount, double usmRadius, double usmThreshold, double clarityAmount, double clarityRadius,
            double saturation, double highlightsS, double lightsS, double darksS, double shadowsS, double greenS, double magentaS, double blueS, double yellowS,
            double balanceP, double balanceT, double brightness, double highlightsP, double lightsP, double darksP, double shadowsP, double highlightsT, double lightsT, double darksT, double shadowsT,
            double greenP, double magentaP, double blueP, double yellowP, double greenT, double magentaT, double blueT, double yellowT,
            double highlights, double lights, double darks, double shadows, double greenBright, double magentaBright, double blueBright, double yellowBright,
            double contrast, int[] lumHis, ColorSpace outputColorspace, bool isBits8)
        {

            byte[] outputBuf8 = null;
            ushort[] outputBuf16 = null;
            double[] contrastCurve = null;

            // Positive contrast needs the intensity histogram of the adjusted image, so the method
            // calls itself in histogram mode with noise, blur, sharpening and clarity set to zero
            // and contrast 0, turns the 4096-bin result into a curve through
            // Tool.GetContrastCurve, and clears lumHis so that this call produces output.
            if (contrast > 0 && lumHis == null)
            {
                lumHis = new int[4096];
                GetEffect(0, haze, black, exposure, isCorr, cat, rgb2Lms, style, 0, 0, 0, 0, 0, 0, 0, saturation, highlightsS, lightsS, darksS, shadowsS, greenS, magentaS, blueS, yellowS,
                    balanceP, balanceT, brightness, highlightsP, lightsP, darksP, shadowsP, highlightsT, lightsT, darksT, shadowsT, greenP, magentaP, blueP, yellowP, greenT, magentaT, blueT, yellowT,
                    highlights, lights, darks, shadows, greenBright, magentaBright, blueBright, yellowBright, 0, lumHis, outputColorspace, isBits8);
                contrastCurve = Tool.GetContrastCurve(lumHis, contrast);
                lumHis = null;
            }

            // Output buffers exist only outside histogram mode; bands write disjoint rows into
            // them.
            if (lumHis == null)
            {
                if (isBits8)
                {
                    outputBuf8 = new byte[Width * Height * 3];
                }
                else
                {
                    outputBuf16 = new ushort[Width * Height * 3];
                }
            }

            // Margin rows per side of a band: denoising reaches 1 + 2 + 4 + 8 + 16 = 31 rows,
            // covered by 32, and each Gaussian adds half of ceil(6σ) rounded up to odd, plus one;
            // σ = 2 gives 12 → 13 → 7 rows.
            int extentY = 0;

            if (noise > 0)
            {
                extentY += 32;
            }

            // Counted only when blurDetail ≤ 0, the same condition under which the blur step runs.
            if (blurRadius > 0 && blurDetail <= 0)
            {
                int size = (int)Math.Ceiling(blurRadius * 6);
                if (size % 2 == 0) size++;
                int radius = size / 2 + 1;
                extentY += radius;
            }
            if (usmAmount > 0 && usmRadius > 0)
            {
                int size = (int)Math.Ceiling(usmRadius * 6);
                if (size % 2 == 0) size++;
                int radius = size / 2 + 1;
                extentY += radius;
            }
            if (clarityAmount > 0)
            {
                int size = (int)Math.Ceiling(clarityRadius * 6);
                if (size % 2 == 0) size++;
                int radius = size / 2 + 1;
                extentY += radius;
            }
            // ThreadHelper receives this constant with the image size and calls the lambda with
            // inclusive startY and endY; the output buffers are read right after the using block,
            // so every band has to be finished by then.
            const int oneThreadMemYSize = 6000000;
            using (new Core.ThreadHelper(Width, Height, oneThreadMemYSize, (startY, endY) =>
            {
                // The band is loaded with its margins clamped to the image, rows
                // startExtentY..endExtentY, of which only startY..endY is encoded.
                int startExtentY = Math.Max(0, startY - extentY);
                int endExtentY = Math.Min(Height - 1, endY + extentY);
                int height = endExtentY - startExtentY + 1;
                RawRgbFloat[] tempBuf = new RawRgbFloat[height * Width];
                Ipt[] ipt = new Ipt[height * Width];
                for (int y = 0; y < height; y++)
                {
                    int realY = (y + startExtentY) * Width;
                    int offsetY = y * Width;
                    for (int x = 0; x < Width; x++)
                    {
                        int bandOff = offsetY + x;
                        int realOff = (realY + x) * 3;
                        tempBuf[bandOff].RC = Data[realOff];
                        tempBuf[bandOff].GC = Data[realOff + 1];
                        tempBuf[bandOff].BC = Data[realOff + 2];
                    }
                }

                // Wavelet denoising over five levels with spacing 1, 2, 4, 8, 16: each level
                // smooths with half the centre plus an eighth of each of the four neighbours at
                // that spacing, soft-thresholds the detail (input minus smoothed) into the zeroed
                // accumulator tempBuf, and feeds the smoothed image to the next level; the last
                // level also adds its smoothed residual. The threshold is 0.8002 × noise at level
                // 0 and shrinks by exp(−2.6 (√(i + 1) − 1)), giving 0.2726 × noise at level 1.
                if (noise > 0)
                {
                    RawRgbFloat[] tempBufSrc = tempBuf;
                    RawRgbFloat[] tempBufTran = new RawRgbFloat[tempBuf.Length];
                    tempBuf = new RawRgbFloat[tempBuf.Length];
                    for (int i = 0; i < 5; i++)
                    {
                        int radius = 1 << i;
                        float denoiseThreshold = (float)(Math.Exp(((-2.6) * Math.Sqrt(i + 1))) * (0.8002 / Math.Exp((-2.6))) * noise);
                        bool isLastLevel = i >= 4;
                        for (int y = 0; y < height; y++)
                        {
                            int origOffy = y * Width;
                            int y1 = Math.Max(0, y - radius);
                            int y2 = Math.Min(height - 1, y + radius);
                            int off1y = y1 * Width;
                            int off2y = y2 * Width;
                            for (int x = 0; x < Width; x++)
                            {
                                int x1 = Math.Max(0, x - radius);
                                int x2 = Math.Min(Width - 1, x + radius);
                                int orgoffx = origOffy + x;
                                tempBufTran[orgoffx].RC = (tempBufSrc[off1y + x].RC + tempBufSrc[origOffy + x1].RC + tempBufSrc[origOffy + x2].RC + tempBufSrc[off2y + x].RC) * 0.125f + tempBufSrc[orgoffx].RC * 0.5f;
                                tempBufTran[orgoffx].GC = (tempBufSrc[off1y + x].GC + tempBufSrc[origOffy + x1].GC + tempBufSrc[origOffy + x2].GC + tempBufSrc[off2y + x].GC) * 0.125f + tempBufSrc[orgoffx].GC * 0.5f;
                                tempBufTran[orgoffx].BC = (tempBufSrc[off1y + x].BC + tempBufSrc[origOffy + x1].BC + tempBufSrc[origOffy + x2].BC + tempBufSrc[off2y + x].BC) * 0.125f + tempBufSrc[orgoffx].BC * 0.5f;
                                float rc = tempBufSrc[orgoffx].RC - tempBufTran[orgoffx].RC;
                                float gc = tempBufSrc[orgoffx].GC - tempBufTran[orgoffx].GC;
                                float bc = tempBufSrc[orgoffx].BC - tempBufTran[orgoffx].BC;
                                // Soft threshold: a detail of 0.05 with threshold 0.02 contributes
                                // 0.03, while details within ±0.02 are dropped.
                                if (rc < -denoiseThreshold)
                                {
                                    tempBuf[orgoffx].RC += rc + denoiseThreshold;
                                }
                                else if (rc > denoiseThreshold)
                                {
                                    tempBuf[orgoffx].RC += rc - denoiseThreshold;
                                }
                                if (gc < -denoiseThreshold)
                                {
                                    tempBuf[orgoffx].GC += gc + denoiseThreshold;
                                }
                                else if (gc > denoiseThreshold)
                                {
                                    tempBuf[orgoffx].GC += gc - denoiseThreshold;
                                }
                                if (bc < -denoiseThreshold)
                                {
                                    tempBuf[orgoffx].BC += bc + denoiseThreshold;
                                }
                                else if (bc > denoiseThreshold)
                                {
                                    tempBuf[orgoffx].BC += bc - denoiseThreshold;
                                }
                                if (isLastLevel)
                                {
                                    tempBuf[orgoffx].RC += tempBufTran[orgoffx].RC;
                                    tempBuf[orgoffx].GC += tempBufTran[orgoffx].GC;
                                    tempBuf[orgoffx].BC += tempBufTran[orgoffx].BC;
                                }
                            }
                        }
                        // Swapping makes this level's smoothed image the next level's input and
                        // reuses the old input as scratch space.
                        var swap = tempBufTran;
                        tempBufTran = tempBufSrc;
                        tempBufSrc = swap;
                    }
                }

                // Dehazing with the map from FillDepth, which must have run first: each channel
                // moves away from the atmospheric light by 1 / (depth × haze + 1 − haze). With
                // haze 1, depth 0.5, Atmosphere 0.8 and a value of 0.7 the result is 0.8 − 0.1 × 2
                // = 0.6; haze 0.5 gives the factor 1 / 0.75 and 0.667.
                if (haze > 0)
                {
                    float hazeLevel = (float)haze;
                    float invHazeLevel = 1 - hazeLevel;
                    float atmosphere = (float)Atmosphere;
                    int fHeight = Height - 1;
                    for (int y = 0; y < height; y++)
                    {
                        int yoffst = y * Width;
                        // Band rows are converted back to image rows to index the full-size Depth
                        // map.
                        int yp = Math.Min(fHeight, y + startExtentY) * Width;
                        for (int x = 0; x < Width; x++)
                        {
                            int xoffst = yoffst + x;
                            float bge = 1 / (Depth[yp + x] * hazeLevel + invHazeLevel);
                            tempBuf[xoffst].RC = (tempBuf[xoffst].RC - atmosphere) * bge + atmosphere;
                            tempBuf[xoffst].GC = (tempBuf[xoffst].GC - atmosphere) * bge + atmosphere;
                            tempBuf[xoffst].BC = (tempBuf[xoffst].BC - atmosphere) * bge + atmosphere;
                        }
                    }
                }

                // Black level is added before exposure multiplies: black −0.02 and exposure 1.25
                // turn 0.5 into 0.6. When black is non-zero, exposure must be passed as a factor,
                // 1 for no change, since 0 would zero every value.
                if (black != 0 || exposure != 0)
                {
                    float blackLevel = (float)black;
                    float exposureLevel = (float)exposure;
                    for (int y = 0; y < height; y++)
                    {
                        int yoffst = y * Width;
                        for (int x = 0; x < Width; x++)
                        {
                            int xoffst = yoffst + x;
                            tempBuf[xoffst].RC = (tempBuf[xoffst].RC + blackLevel) * exposureLevel;
                            tempBuf[xoffst].GC = (tempBuf[xoffst].GC + blackLevel) * exposureLevel;
                            tempBuf[xoffst].BC = (tempBuf[xoffst].BC + blackLevel) * exposureLevel;
                        }
                    }
                }

                // Conversion to IPT. Here the clamped RGB goes through the 3 × 9 polynomial cat
                // (linear terms, then rg, rb, gb, then the three squares), its result is treated
                // as XYZ and mapped to LMS by the fixed matrix of the IPT model, then compressed
                // with a signed 0.43 power and mixed into I, P and T.
                if (isCorr)
                {
                    for (int i = 0; i < ipt.Length; i++)
                    {
                        double r = Math.Min(1, Math.Max(0, tempBuf[i].RC));
                        double g = Math.Min(1, Math.Max(0, tempBuf[i].GC));
                        double b = Math.Min(1, Math.Max(0, tempBuf[i].BC));

                        double L = (cat[0, 0] * r) + (cat[0, 1] * g) + (cat[0, 2] * b) + (cat[0, 3] * r * g) + (cat[0, 4] * r * b) + (cat[0, 5] * g * b) + (cat[0, 6] * r * r) + (cat[0, 7] * g * g) + (cat[0, 8] * b * b);
                        double M = (cat[1, 0] * r) + (cat[1, 1] * g) + (cat[1, 2] * b) + (cat[1, 3] * r * g) + (cat[1, 4] * r * b) + (cat[1, 5] * g * b) + (cat[1, 6] * r * r) + (cat[1, 7] * g * g) + (cat[1, 8] * b * b);
                        double S = (cat[2, 0] * r) + (cat[2, 1] * g) + (cat[2, 2] * b) + (cat[2, 3] * r * g) + (cat[2, 4] * r * b) + (cat[2, 5] * g * b) + (cat[2, 6] * r * r) + (cat[2, 7] * g * g) + (cat[2, 8] * b * b);


                        double L2 = (0.4002 * L) + (0.7075 * M) + (-0.0807 * S);
                        double M2 = (-0.2280 * L) + (1.1500 * M) + (+0.0612 * S);
                        double S2 = (0.9184 * S);

                        // The signed power keeps negative LMS values from producing NaN: −0.1
                        // becomes −(0.1^0.43) ≈ −0.372.
                        double L3 = (L2 < 0) ? -Math.Pow(-L2, 0.43) : Math.Pow(L2, 0.43);
                        double M3 = (M2 < 0) ? -Math.Pow(-M2, 0.43) : Math.Pow(M2, 0.43);
                        double S3 = (S2 < 0) ? -Math.Pow(-S2, 0.43) : Math.Pow(S2, 0.43);

                        ipt[i].IC = ((0.4 * L3) + (0.4 * M3) + (0.2 * S3));
                        ipt[i].PC = ((4.455 * L3) + (-4.851 * M3) + (0.396 * S3));
                        ipt[i].TC = ((0.8056 * L3) + (0.3572 * M3) + (-1.1628 * S3));
                    }
                }
                else
                {
                    // Without isCorr the clamped RGB goes straight to LMS through the row-major 3
                    // × 3 matrix in rgb2Lms, with no XYZ stage, and then through the same
                    // compression and IPT matrix.
                    for (int i = 0; i < ipt.Length; i++)
                    {
                        double r = Math.Min(1, Math.Max(0, tempBuf[i].RC));
                        double g = Math.Min(1, Math.Max(0, tempBuf[i].GC));
                        double b = Math.Min(1, Math.Max(0, tempBuf[i].BC));
                        double L = (rgb2Lms[0] * r) + (rgb2Lms[1] * g) + (rgb2Lms[2] * b);
                        double M = (rgb2Lms[3] * r) + (rgb2Lms[4] * g) + (rgb2Lms[5] * b);
                        double S = (rgb2Lms[6] * r) + (rgb2Lms[7] * g) + (rgb2Lms[8] * b);
                        double L2 = (L < 0) ? -Math.Pow(-L, 0.43) : Math.Pow(L, 0.43);
                        double M2 = (M < 0) ? -Math.Pow(-M, 0.43) : Math.Pow(M, 0.43);
                        double S2 = (S < 0) ? -Math.Pow(-S, 0.43) : Math.Pow(S, 0.43);
                        ipt[i].IC = ((0.4 * L2) + (0.4 * M2) + (0.2 * S2));
                        ipt[i].PC = ((4.455 * L2) + (-4.851 * M2) + (0.396 * S2));
                        ipt[i].TC = ((0.8056 * L2) + (0.3572 * M2) + (-1.1628 * S2));
                    }
                }
                // style is a 3 × 9 polynomial in I, P and T with the same term order as cat; its
                // output is blended 75 % with 25 % of the unstyled value.
                var lv2 = 0.75;
                if (style != null)
                {
                    for (int i = 0; i < ipt.Length; i++)
                    {
                        double i1 = ipt[i].IC;
                        double p1 = ipt[i].PC;
                        double t = ipt[i].TC;
                        ipt[i].IC = i1 * (1 - lv2) + lv2 * ((style[0, 0] * i1) + (style[0, 1] * p1) + (style[0, 2] * t) + (style[0, 3] * i1 * p1) + (style[0, 4] * i1 * t) + (style[0, 5] * p1 * t) + (style[0, 6] * i1 * i1) + (style[0, 7] * p1 * p1) + (style[0, 8] * t * t));
                        ipt[i].PC = p1 * (1 - lv2) + lv2 * ((style[1, 0] * i1) + (style[1, 1] * p1) + (style[1, 2] * t) + (style[1, 3] * i1 * p1) + (style[1, 4] * i1 * t) + (style[1, 5] * p1 * t) + (style[1, 6] * i1 * i1) + (style[1, 7] * p1 * p1) + (style[1, 8] * t * t));
                        ipt[i].TC = t * (1 - lv2) + lv2 * ((style[2, 0] * i1) + (style[2, 1] * p1) + (style[2, 2] * t) + (style[2, 3] * i1 * p1) + (style[2, 4] * i1 * t) + (style[2, 5] * p1 * t) + (style[2, 6] * i1 * i1) + (style[2, 7] * p1 * p1) + (style[2, 8] * t * t));

                    }
                }

                // Blur runs only for blurDetail ≤ 0: exactly 0 gives a separable Gaussian on all
                // three IPT channels, a negative value an edge-preserving blur that weights
                // neighbours by their IPT distance.
                if (blurRadius > 0 && blurDetail <= 0)
                {
                    Ipt[] tempipt1 = new Ipt[ipt.Length];
                    int size = (int)Math.Ceiling(blurRadius * 6);
                    if (size % 2 == 0) size++;
                    if (blurDetail >= 0)
                    {
                        // One-sided kernel of radius taps with kernel[0] at the centre; side taps
                        // count twice in the normalising sum. For σ = 1: size 7, radius 4, raw
                        // weights 1, 0.607, 0.135, 0.011, sum 2.506, so the centre weight becomes
                        // 0.399.
                        int radius = size / 2 + 1;
                        double[] kernel = new double[radius];
                        double sum = 0;
                        for (int i = 0; i < radius; i++)
                        {
                            kernel[i] = Math.Exp(-(i * i) / (2.0 * blurRadius * blurRadius));
                            sum += i == 0 ? kernel[i] : kernel[i] * 2;
                        }
                        for (int i = 0; i < radius; i++)
                        {
                            kernel[i] /= sum;
                        }
                        for (int y = 0; y < height; y++)
                        {
                            int yoff = y * Width;
                            for (int x = 0; x < Width; x++)
                            {
                                int xoff = yoff + x;
                                tempipt1[xoff].IC = ipt[xoff].IC * kernel[0];
                                tempipt1[xoff].PC = ipt[xoff].PC * kernel[0];
                                tempipt1[xoff].TC = ipt[xoff].TC * kernel[0];
                                for (int i = 1; i < radius; i++)
                                {
                                    // Taps beyond either row end reuse the edge pixel.
                                    int ix1 = x - i;
                                    ix1 = ix1 < 0 ? yoff : yoff + ix1;
                                    int ix2 = x + i;
                                    ix2 = ix2 >= Width ? yoff + Width - 1 : yoff + ix2;

                                    tempipt1[xoff].IC += (ipt[ix1].IC + ipt[ix2].IC) * kernel[i];
                                    tempipt1[xoff].PC += (ipt[ix1].PC + ipt[ix2].PC) * kernel[i];
                                    tempipt1[xoff].TC += (ipt[ix1].TC + ipt[ix2].TC) * kernel[i];
                                }
                            }
                        }
                        for (int y = 0; y < height; y++)
                        {
                            int yoff = y * Width;
                            for (int x = 0; x < Width; x++)
                            {
                                int xoff = yoff + x;
                                ipt[xoff].IC = tempipt1[xoff].IC * kernel[0];
                                ipt[xoff].PC = tempipt1[xoff].PC * kernel[0];
                                ipt[xoff].TC = tempipt1[xoff].TC * kernel[0];
                                for (int i = 1; i < radius; i++)
                                {
                                    // Vertically the clamp is to the band, whose margin rows
                                    // absorb the edge effect for the rows that are encoded.
                                    int iy1 = y - i;
                                    int iy1off = iy1 < 0 ? x : (iy1 * Width + x);
                                    int iy2 = y + i;
                                    int iy2off = iy2 >= height ? (height - 1) * Width + x : (iy2 * Width + x);
                                    ipt[xoff].IC += (tempipt1[iy1off].IC + tempipt1[iy2off].IC) * kernel[i];
                                    ipt[xoff].PC += (tempipt1[iy1off].PC + tempipt1[iy2off].PC) * kernel[i];
                                    ipt[xoff].TC += (tempipt1[iy1off].TC + tempipt1[iy2off].TC) * kernel[i];
                                }
                            }
                        }
                    }
                    else
                    {
                        // The window spans size × size pixels with radius size / 2, one less than
                        // the radius counted in extentY.
                        int radius = size / 2;
                        double[,] distance = new double[size, size];
                        for (int y = 0; y < size; y++)
                        {
                            for (int x = 0; x < size; x++)
                            {
                                int dy = y - radius;
                                int dx = x - radius;
                                distance[y, x] = Math.Exp(-((dx * dx) + (dy * dy)) / (2.0 * blurRadius * blurRadius));
                            }
                        }
                        for (int y = 0; y < height; y++)
                        {
                            int off1 = y * Width;
                            for (int x = 0; x < Width; x++)
                            {
                                int off2 = off1 + x;
                                double cIC = ipt[off2].IC;
                                double cPC = ipt[off2].PC;
                                double cTC = ipt[off2].TC;

                                double sumIC = 0;
                                double sumPC = 0;
                                double sumTC = 0;
                                double sum = 0;
                                for (int dy = 0; dy < size; dy++)
                                {
                                    int yy = y + dy - radius;
                                    if (yy < 0)
                                    {
                                        yy = 0;
                                    }
                                    else if (yy >= height)
                                    {
                                        yy = height - 1;
                                    }
                                    int yyoff = yy * Width;
                                    for (int dx = 0; dx < size; dx++)
                                    {
                                        int xx = x + dx - radius;
                                        if (xx < 0)
                                        {
                                            xx = 0;
                                        }
                                        else if (xx >= Width)
                                        {
                                            xx = Width - 1;
                                        }
                                        var temp = yyoff + xx;
                                        double difIC = ipt[temp].IC - cIC;
                                        double difPC = ipt[temp].PC - cPC;
                                        double difTC = ipt[temp].TC - cTC;
                                        double dif = (difIC * difIC) + (difPC * difPC) + (difTC * difTC);
                                        // blurDetail is negative here, so the weight falls with
                                        // colour distance: with blurDetail −10 a neighbour 0.1
                                        // away in IPT keeps exp(−1) ≈ 0.37 of its spatial weight.
                                        double weight = Math.Exp(Math.Sqrt(dif) * blurDetail) * distance[dy, dx];
                                        sum += weight;
                                        sumIC += ipt[temp].IC * weight;
                                        sumPC += ipt[temp].PC * weight;
                                        sumTC += ipt[temp].TC * weight;
                                    }
                                }

                                tempipt1[y * Width + x].IC = sumIC / sum;
                                tempipt1[y * Width + x].PC = sumPC / sum;
                                tempipt1[y * Width + x].TC = sumTC / sum;

                            }
                        }
                        // The centre sample always contributes weight 1, so sum is never zero; the
                        // result array then replaces ipt.
                        ipt = tempipt1;
                    }
                }

                if (usmAmount > 0 && usmRadius > 0)
                {
                    double[] tempY = new double[ipt.Length];
                    double[] temp = new double[ipt.Length];
                    int size = (int)Math.Ceiling(usmRadius * 6);
                    if (size % 2 == 0) size++;
                    int radius = size / 2 + 1;
                    double[] kernel = new double[radius];
                    double sum = 0;
                    for (int i = 0; i < radius; i++)
                    {
                        kernel[i] = Math.Exp(-(i * i) / (2.0 * usmRadius * usmRadius));
                        sum += i == 0 ? kernel[i] : kernel[i] * 2;
                    }
                    for (int i = 0; i < radius; i++)
                    {
                        kernel[i] /= sum;
                    }
                    for (int y = 0; y < height; y++)
                    {
                        int yoff = y * Width;
                        for (int x = 0; x < Width; x++)
                        {
                            int xoff = yoff + x;
                            temp[xoff] = ipt[xoff].IC * kernel[0];
                            for (int i = 1; i < radius; i++)
                            {
                                int ix1 = x - i;
                                ix1 = ix1 < 0 ? yoff : yoff + ix1;
                                int ix2 = x + i;
                                ix2 = ix2 >= Width ? yoff + Width - 1 : yoff + ix2;

                                temp[xoff] += (ipt[ix1].IC + ipt[ix2].IC) * kernel[i];
                            }
                        }
                    }
                    for (int y = 0; y < height; y++)
                    {
                        int yoff = y * Width;
                        for (int x = 0; x < Width; x++)
                        {
                            int xoff = yoff + x;
                            tempY[xoff] = temp[xoff] * kernel[0];
                            for (int i = 1; i < radius; i++)
                            {
                                int iy1 = y - i;
                                int iy1off = iy1 < 0 ? x : (iy1 * Width + x);
                                int iy2 = y + i;
                                int iy2off = iy2 >= height ? (height - 1) * Width + x : (iy2 * Width + x);
                                tempY[xoff] += (temp[iy1off] + temp[iy2off]) * kernel[i];
                            }
                        }
                    }

                    for (int i = 0; i < ipt.Length; i++)
                    {
                        var newUsm = ipt[i].IC - tempY[i];
                        if (Math.Abs(newUsm) > usmThreshold)
                        {
                            ipt[i].IC += newUsm * usmAmount;
                        }
                    }
                }

                // Clarity uses the same Gaussian on intensity with σ = clarityRadius and adds
                // clarityAmount times the difference everywhere, with no threshold; only positive
                // amounts run.
                if (clarityAmount > 0)
                {
                    double[] temp = new double[ipt.Length];
                    double[] tempY = new double[ipt.Length];
                    int size = (int)Math.Ceiling(clarityRadius * 6);
                    if (size % 2 == 0) size++;
                    int radius = size / 2 + 1;
                    double[] kernel = new double[radius];
                    double sum = 0;
                    for (int i = 0; i < radius; i++)
                    {
                        kernel[i] = Math.Exp(-(i * i) / (2.0 * clarityRadius * clarityRadius));
                        sum += i == 0 ? kernel[i] : kernel[i] * 2;
                    }
                    for (int i = 0; i < radius; i++)
                    {
                        kernel[i] /= sum;
                    }
                    for (int y = 0; y < height; y++)
                    {
                        int yoff = y * Width;
                        for (int x = 0; x < Width; x++)
                        {
                            int xoff = yoff + x;
                            temp[xoff] = ipt[xoff].IC * kernel[0];
                            for (int i = 1; i < radius; i++)
                            {
                                int ix1 = x - i;
                                ix1 = ix1 < 0 ? yoff : yoff + ix1;
                                int ix2 = x + i;
                                ix2 = ix2 >= Width ? yoff + Width - 1 : yoff + ix2;

                                temp[xoff] += (ipt[ix1].IC + ipt[ix2].IC) * kernel[i];
                            }
                        }
                    }
                    for (int y = 0; y < height; y++)
                    {
                        int yoff = y * Width;
                        for (int x = 0; x < Width; x++)
                        {
                            int xoff = yoff + x;
                            tempY[xoff] = temp[xoff] * kernel[0];
                            for (int i = 1; i < radius; i++)
                            {
                                int iy1 = y - i;
                                int iy1off = iy1 < 0 ? x : (iy1 * Width + x);
                                int iy2 = y + i;
                                int iy2off = iy2 >= height ? (height - 1) * Width + x : (iy2 * Width + x);
                                tempY[xoff] += (temp[iy1off] + temp[iy2off]) * kernel[i];
                            }
                        }
                    }

                    for (int i = 0; i < ipt.Length; i++)
                    {
                        ipt[i].IC += (ipt[i].IC - tempY[i]) * clarityAmount;
                    }
                }

                // Global saturation raises chroma √(P² + T²) to the power p, below 1 for positive
                // saturation and above 1 for negative. Saturation 1 gives p = 1 / 1.275 ≈ 0.784,
                // turning chroma 0.1 into about 0.164; the new chroma is spread over P and T at
                // their old ratio, so the hue direction is kept.
                if (saturation != 0)
                {
                    double p = 0;
                    if (saturation < 0)
                    {
                        p = (-saturation) * 0.275 + 1;
                    }
                    else if (saturation > 0)
                    {
                        p = 1 / ((saturation * 0.275) + 1);
                    }
                    for (int i = 0; i < ipt.Length; i++)
                    {
                        double m = Math.Sqrt(ipt[i].PC * ipt[i].PC + ipt[i].TC * ipt[i].TC);
                        double z2 = Math.Pow(m, p);
                        // With T zero the ratio P / T cannot be formed, so this case is handled on
                        // its own.
                        if (ipt[i].TC == 0)
                        {
                            ipt[i].PC = Math.Sqrt(z2);
                        }
                        else
                        {
                            double x = ipt[i].PC / ipt[i].TC;
                            ipt[i].TC = Math.Sign(ipt[i].TC) * Math.Sqrt((z2 * z2) / (1 + (x * x)));
                            ipt[i].PC = ipt[i].TC * x;
                        }
                    }
                }

                // Selective saturation: per pixel, weights from intensity bands and from four
                // colour regions are multiplied by their sliders and summed into tempx, which then
                // picks an exponent the same way as the global step.
                if (highlightsS != 0 || lightsS != 0 || darksS != 0 || shadowsS != 0 || greenS != 0 || magentaS != 0 || blueS != 0 || yellowS != 0)
                {
                    double[] tempx = new double[ipt.Length];
                    if (highlightsS != 0)
                    {
                        double x = 0.275 * highlightsS;
                        for (int i = 0; i < ipt.Length; i++)
                        {
                            // Logistic weight that passes 0.5 at I = 0.68 (10.2 / 15); the shadows
                            // weight below passes 0.5 at I = 0.32 and falls toward bright values.
                            double y = 1 / (1 + Math.Exp(10.2 - ipt[i].IC * 15));
                            tempx[i] += y * x;
                        }
                    }
                    if (lightsS != 0)
                    {
                        // x · exp(−5.56 x²) peaks at x = 0.3 with value 0.182, so the factor 1.497
                        // brings the peak to about 0.272, close to the 0.275 used for the logistic
                        // weights; lights peak at I = 0.7 and darks at I = 0.3.
                        var c = 1.4972222222222225 * lightsS;
                        for (int i = 0; i < ipt.Length; i++)
                        {
                            double x = 1 - ipt[i].IC;
                            tempx[i] += x * Math.Exp(x * x * -5.555555555555555) * c;
                        }
                    }
                    if (darksS != 0)
                    {
                        var c = 1.4972222222222225 * darksS;
                        for (int i = 0; i < ipt.Length; i++)
                        {
                            tempx[i] += ipt[i].IC * Math.Exp(ipt[i].IC * ipt[i].IC * -5.555555555555555) * c;
                        }
                    }
                    if (shadowsS != 0)
                    {
                        var c = 0.275 * shadowsS;
                        for (int i = 0; i < ipt.Length; i++)
                        {
                            double x = 1 / (1 + Math.Exp(-4.8 + ipt[i].IC * 15));
                            tempx[i] += x * c;
                        }
                    }
                    if (greenS != 0)
                    {
                        var c = 0.275 * greenS;
                        for (int i = 0; i < ipt.Length; i++)
                        {
                            // Colour-region weight from the distance d to a point 0.65 along an
                            // opponent axis: P = −0.65 for green, +0.65 for magenta, T = −0.65 for
                            // blue, +0.65 for yellow. The logistic 1 / (1 + exp(10.5 d − 4.8)) is
                            // 0.5 at d ≈ 0.457.
                            double x = Math.Sqrt((ipt[i].PC + 0.65) * (ipt[i].PC + 0.65) + ipt[i].TC * ipt[i].TC);
                            double y = 1 / (1 + Math.Exp(-0.3 + x * 0.7 * 15 - 4.5));
                            tempx[i] += y * c;
                        }
                    }
                    if (magentaS != 0)
                    {
                        var c = 0.275 * magentaS;
                        for (int i = 0; i < ipt.Length; i++)
                        {
                            double x = Math.Sqrt((ipt[i].PC - 0.65) * (ipt[i].PC - 0.65) + ipt[i].TC * ipt[i].TC);
                            double y = 1 / (1 + Math.Exp(-0.3 + x * 0.7 * 15 - 4.5));
                            tempx[i] += y * c;
                        }
                    }
                    if (blueS != 0)
                    {
                        var c = 0.275 * blueS;
                        for (int i = 0; i < ipt.Length; i++)
                        {
                            double x = Math.Sqrt((ipt[i].PC) * (ipt[i].PC) + (ipt[i].TC + 0.65) * (ipt[i].TC + 0.65));
                            double y = 1 / (1 + Math.Exp(-0.3 + x * 0.7 * 15 - 4.5));
                            tempx[i] += y * c;
                        }
                    }
                    if (yellowS != 0)
                    {
                        var c = 0.275 * yellowS;
                        for (int i = 0; i < ipt.Length; i++)
                        {
                            double x = Math.Sqrt((ipt[i].PC) * (ipt[i].PC) + (ipt[i].TC - 0.65) * (ipt[i].TC - 0.65));
                            double y = 1 / (1 + Math.Exp(-0.3 + x * 0.7 * 15 - 4.5));
                            tempx[i] += y * c;
                        }
                    }

                    for (int i = 0; i < ipt.Length; i++)
                    {
                        // A negative sum gives the exponent 1 − tempx, above 1, which lowers
                        // values below 1; a positive sum gives 1 / (1 + tempx). The exponent is
                        // applied to the pixel's Svalue and the result spread over P and T at
                        // their current ratio.
                        double p = tempx[i] < 0 ? (-tempx[i] + 1) : (1 / (tempx[i] + 1));
                        double z2 = Math.Pow(ipt[i].Svalue, p);

                        if (ipt[i].TC == 0)
                        {
                            ipt[i].PC = Math.Sqrt(z2);
                        }
                        else
                        {
                            double x = ipt[i].PC / ipt[i].TC;
                            ipt[i].TC = Math.Sign(ipt[i].TC) * Math.Sqrt((z2 * z2) / (1 + (x * x)));
                            ipt[i].PC = ipt[i].TC * x;
                        }
                    }
                }

                // Colour balance moves P and T linearly toward +1 or −1: for balanceP > 0, P
                // becomes P × (1 − b/2) + b/2, for balanceP < 0, P × (1 + b/2) + b/2. With b =
                // 0.2, P = 0.1 becomes 0.19; with b = −0.2 it becomes −0.01; b = 0 leaves it
                // unchanged.
                if (balanceP != 0 || balanceT != 0)
                {
                    double _br, _bra;
                    if (balanceP > 0)
                    {
                        _br = (2 - balanceP) * 0.5;
                        _bra = 1 - _br;
                    }
                    else
                    {
                        _br = (balanceP + 2) * 0.5;
                        _bra = _br - 1;
                    }
                    double _bg, _bga;
                    if (balanceT > 0)
                    {
                        _bg = (2 - balanceT) * 0.5;
                        _bga = 1 - _bg;
                    }
                    else
                    {
                        _bg = (balanceT + 2) * 0.5;
                        _bga = _bg - 1;
                    }

                    for (int i = 0; i < ipt.Length; i++)
                    {
                        ipt[i].PC = ipt[i].PC * _br + _bra;
                        ipt[i].TC = ipt[i].TC * _bg + _bga;
                    }
                }

                // Selective colour shifts use the same intensity and colour-region weights, scaled
                // by 0.5 for the logistic ones and by 2.722 for the bumps (peak 0.182 × 2.722 ≈
                // 0.495), summed separately for P and T per pixel.
                if (highlightsP != 0 || lightsP != 0 || darksP != 0 || shadowsP != 0 ||
                    highlightsT != 0 || lightsT != 0 || darksT != 0 || shadowsT != 0 ||
                    greenP != 0 || magentaP != 0 || blueP != 0 || yellowP != 0 ||
                    greenT != 0 || magentaT != 0 || blueT != 0 || yellowT != 0)
                {
                    var tempPx = new double[ipt.Length];
                    var tempTx = new double[ipt.Length];
                    if (highlightsP != 0 || highlightsT != 0)
                    {
                        var p1 = highlightsP * 0.5;
                        var t1 = highlightsT * 0.5;
                        for (int i = 0; i < ipt.Length; i++)
                        {
                            double y = 1 / (1 + Math.Exp(10.2 - ipt[i].IC * 15));
                            tempPx[i] += y * p1;
                            tempTx[i] += y * t1;
                        }
                    }
                    if (lightsP != 0 || lightsT != 0)
                    {
                        var p2 = 2.7222222222222223 * lightsP;
                        var t2 = 2.7222222222222223 * lightsT;
                        for (int i = 0; i < ipt.Length; i++)
                        {
                            var a = 1 - ipt[i].IC;
                            var b = a * Math.Exp(a * a * -5.555555555555555);
                            tempPx[i] += p2 * b;
                            tempTx[i] += t2 * b;
                        }
                    }
                    if (darksP != 0 || darksT != 0)
                    {
                        var p2 = 2.7222222222222223 * darksP;
                        var t2 = 2.7222222222222223 * darksT;
                        for (int i = 0; i < ipt.Length; i++)
                        {
                            var a = ipt[i].IC * Math.Exp(ipt[i].IC * ipt[i].IC * -5.555555555555555);
                            tempPx[i] += p2 * a;
                            tempTx[i] += t2 * a;
                        }
                    }
                    if (shadowsP != 0 || shadowsT != 0)
                    {
                        var p1 = 0.5 * shadowsP;
                        var t1 = 0.5 * shadowsT;
                        for (int i = 0; i < ipt.Length; i++)
                        {
                            double x = 1 / (1 + Math.Exp(-4.8 + ipt[i].IC * 15));
                            tempPx[i] += x * p1;
                            tempTx[i] += x * t1;
                        }
                    }
                    if (greenP != 0 || greenT != 0)
                    {
                        var p1 = 0.5 * greenP;
                        var t1 = 0.5 * greenT;
                        for (int i = 0; i < ipt.Length; i++)
                        {
                            double x = Math.Sqrt((ipt[i].PC + 0.65) * (ipt[i].PC + 0.65) + ipt[i].TC * ipt[i].TC);
                            double y = 1 / (1 + Math.Exp(-0.3 + x * 0.7 * 15 - 4.5));
                            tempPx[i] += y * p1;
                            tempTx[i] += y * t1;
                        }
                    }
                    if (magentaP != 0 || magentaT != 0)
                    {
                        var p1 = 0.5 * magentaP;
                        var t1 = 0.5 * magentaT;
                        for (int i = 0; i < ipt.Length; i++)
                        {
                            double x = Math.Sqrt((ipt[i].PC - 0.65) * (ipt[i].PC - 0.65) + ipt[i].TC * ipt[i].TC);
                            double y = 1 / (1 + Math.Exp(-0.3 + x * 0.7 * 15 - 4.5));
                            tempPx[i] += y * p1;
                            tempTx[i] += y * t1;
                        }
                    }
                    if (blueP != 0 || blueT != 0)
                    {
                        var p1 = 0.5 * blueP;
                        var t1 = 0.5 * blueT;
                        for (int i = 0; i < ipt.Length; i++)
                        {
                            double x = Math.Sqrt((ipt[i].PC) * (ipt[i].PC) + (ipt[i].TC + 0.65) * (ipt[i].TC + 0.65));
                            double y = 1 / (1 + Math.Exp(-0.3 + x * 0.7 * 15 - 4.5));
                            tempPx[i] += y * p1;
                            tempTx[i] += y * t1;
                        }
                    }
                    if (yellowP != 0 || yellowT != 0)
                    {
                        var p1 = 0.5 * yellowP;
                        var t1 = 0.5 * yellowT;
                        for (int i = 0; i < ipt.Length; i++)
                        {
                            double x = Math.Sqrt((ipt[i].PC) * (ipt[i].PC) + (ipt[i].TC - 0.65) * (ipt[i].TC - 0.65));
                            double y = 1 / (1 + Math.Exp(-0.3 + x * 0.7 * 15 - 4.5));
                            tempPx[i] += y * p1;
                            tempTx[i] += y * t1;
                        }
                    }

                    // Each sum v moves its coordinate toward sign(v) by the fraction |v|: the
                    // factor is 1 − |v| and the offset works out to v, so P = 0.1 with v = 0.2
                    // becomes 0.28, and v = 0 leaves P unchanged.
                    for (int i = 0; i < ipt.Length; i++)
                    {
                        var signViewPC = Math.Sign(tempPx[i]);
                        var signViewTC = Math.Sign(tempTx[i]);
                        var invViewPC = (-signViewPC) * tempPx[i] + 1;
                        var invViewTC = (-signViewTC) * tempTx[i] + 1;
                        var offsetPC = signViewPC - signViewPC * invViewPC;
                        var offsetTC = signViewTC - signViewTC * invViewTC;
                        ipt[i].PC = ipt[i].PC * invViewPC + offsetPC;
                        ipt[i].TC = ipt[i].TC * invViewTC + offsetTC;
                    }
                }

                // Global brightness raises |I| to m with the sign kept, m below 1 brightening:
                // brightness 1 gives m = 0.667 and turns I = 0.25 into about 0.397, while
                // brightness −1 gives m = 1.5.
                if (brightness != 0)
                {
                    double m = 0;
                    if (brightness < 0)
                    {
                        m = (-brightness) * (1 / 2.0) + 1;
                    }
                    else if (brightness > 0)
                    {
                        m = 1 / ((brightness * 0.5) + 1);
                    }

                    for (int i = 0; i < ipt.Length; i++)
                    {
                        ipt[i].IC = Math.Sign(ipt[i].IC) * Math.Pow(Math.Abs(ipt[i].IC), m);
                    }
                }

                // Selective brightness builds a per-pixel sum like the saturation step; highlights
                // and shadows use the narrower bump exp(−16.33 y²), peaking 0.175 from either end
                // (I = 0.825 and 0.175) with a scaled height of about 0.433, lights and darks peak
                // at I = 0.7 and 0.3, and the colour-region weights enter at full slider value.
                if (highlights != 0 || lights != 0 || darks != 0 || shadows != 0 || greenBright != 0 || magentaBright != 0 || blueBright != 0 || yellowBright != 0)
                {
                    var tempx = new double[ipt.Length];

                    if (highlights != 0)
                    {
                        var x = 4.0816326530612255 * highlights;
                        for (int i = 0; i < ipt.Length; i++)
                        {
                            var y = 1 - ipt[i].IC;
                            tempx[i] += x * y * Math.Exp(y * y * -16.326530612244902);
                        }
                    }
                    if (lights != 0)
                    {
                        var x = 2.7222222222222223 * lights;
                        for (int i = 0; i < ipt.Length; i++)
                        {
                            var y = 1 - ipt[i].IC;
                            tempx[i] += x * y * Math.Exp(y * y * -5.555555555555555);
                        }
                    }
                    if (darks != 0)
                    {
                        var x = 2.7222222222222223 * darks;
                        for (int i = 0; i < ipt.Length; i++)
                        {
                            tempx[i] += x * ipt[i].IC * Math.Exp(ipt[i].IC * ipt[i].IC * -5.555555555555555);
                        }
                    }
                    if (shadows != 0)
                    {
                        var x = 4.0816326530612255 * shadows;
                        for (int i = 0; i < ipt.Length; i++)
                        {
                            tempx[i] += x * ipt[i].IC * Math.Exp(ipt[i].IC * ipt[i].IC * -16.326530612244902);
                        }
                    }
                    if (greenBright != 0)
                    {
                        var c = greenBright;
                        for (int i = 0; i < ipt.Length; i++)
                        {
                            var x = Math.Sqrt((ipt[i].PC + 0.65) * (ipt[i].PC + 0.65) + ipt[i].TC * ipt[i].TC);
                            var y = 1 / (1 + Math.Exp(-0.3 + x * 0.7 * 15 - 4.5));
                            tempx[i] += y * c;
                        }
                    }
                    if (magentaBright != 0)
                    {
                        var c = magentaBright;
                        for (int i = 0; i < ipt.Length; i++)
                        {
                            double x = Math.Sqrt((ipt[i].PC - 0.65) * (ipt[i].PC - 0.65) + ipt[i].TC * ipt[i].TC);
                            double y = 1 / (1 + Math.Exp(-0.3 + x * 0.7 * 15 - 4.5));
                            tempx[i] += y * c;
                        }
                    }
                    if (blueBright != 0)
                    {
                        var c = blueBright;
                        for (int i = 0; i < ipt.Length; i++)
                        {
                            double x = Math.Sqrt((ipt[i].PC) * (ipt[i].PC) + (ipt[i].TC + 0.65) * (ipt[i].TC + 0.65));
                            double y = 1 / (1 + Math.Exp(-0.3 + x * 0.7 * 15 - 4.5));
                            tempx[i] += y * c;
                        }
                    }
                    if (yellowBright != 0)
                    {
                        var c = yellowBright;
                        for (int i = 0; i < ipt.Length; i++)
                        {
                            double x = Math.Sqrt((ipt[i].PC) * (ipt[i].PC) + (ipt[i].TC - 0.65) * (ipt[i].TC - 0.65));
                            double y = 1 / (1 + Math.Exp(-0.3 + x * 0.7 * 15 - 4.5));
                            tempx[i] += y * c;
                        }
                    }

                    for (int i = 0; i < ipt.Length; i++)
                    {
                        // The sum picks an exponent as in the saturation steps, applied to |I|
                        // with the sign kept.
                        var x = tempx[i] < 0 ? (-tempx[i] + 1) : (1 / (tempx[i] + 1));
                        ipt[i].IC = Math.Sign(ipt[i].IC) * Math.Pow(Math.Abs(ipt[i].IC), x);
                    }
                }

                if (contrast > 0)
                {
                    for (int i = 0; i < ipt.Length; i++)
                    {
                        var temp = ipt[i].IC * (contrastCurve.Length - 1);
                        int pos2 = (int)temp;
                        pos2 = Math.Max(0, Math.Min(contrastCurve.Length - 1, pos2));
                        if (pos2 < contrastCurve.Length - 1)
                        {
                            double offst = temp - pos2;
                            ipt[i].IC = ((1 - offst) * contrastCurve[pos2]) + (offst * contrastCurve[pos2 + 1]);
                        }
                        else
                        {
                            ipt[i].IC = contrastCurve[pos2];
                        }
                    }
                }
                else if (contrast < 0)
                {
                    // Negative contrast adds a quadratic correction with β1 = c/8 and β2 = 2c that
                    // keeps 0, 0.5 and 1 fixed: for c = −1, I = 0.25 rises to 0.375 and I = 0.75
                    // falls to 0.625.
                    double uBeta1 = contrast * 0.5 * 0.25;
                    double uBeta2 = contrast * 0.5 * 0.25 * 16;
                    for (int i = 0; i < ipt.Length; i++)
                    {
                        if (ipt[i].IC < 0.5)
                        {
                            var temp = (ipt[i].IC) - (0.5 * 0.5);
                            ipt[i].IC += (temp * temp) * uBeta2 - uBeta1;
                        }
                        else
                        {
                            var temp = (ipt[i].IC) - (0.5 * 3 / 2);
                            ipt[i].IC += uBeta1 - (temp * temp) * uBeta2;
                        }
                    }
                }

                // Histogram mode: intensities are binned into lumHis.Length bins with clamping,
                // and increments are atomic because bands share the array.
                if (lumHis != null)
                {
                    for (int i = 0; i < ipt.Length; i++)
                    {
                        var pos = (int)(ipt[i].IC * (lumHis.Length - 1));
                        pos = Math.Max(0, Math.Min(lumHis.Length - 1, pos));
                        Interlocked.Increment(ref lumHis[pos]);
                    }
                }
                else
                {
                    // Only the band's own rows are encoded, read from ipt at band-local offsets;
                    // 8-bit output is written blue first for Bgr24, 16-bit output red first for
                    // Rgb48, each value rounded and clamped to the sample range.
                    switch (outputColorspace)
                    {
                        case ColorSpace.AdobeRgb:
                            {
                                if (isBits8)
                                {
                                    var cscale = Tool.GetSaftInt(6);
                                    for (int y = startY; y <= endY; y++)
                                    {
                                        int yoff1 = (y - startExtentY) * Width;
                                        int yoff2 = y * Width;
                                        for (int x = 0; x < Width; x++)
                                        {
                                            var temp = ipt[yoff1 + x].ToXyz65().ToAdobeRgb();
                                            var poffst = (yoff2 + x) * 3;
                                            outputBuf8[poffst + 0] = (byte)Math.Max(0, Math.Min(255, Math.Round(temp.BC * cscale)));
                                            outputBuf8[poffst + 1] = (byte)Math.Max(0, Math.Min(255, Math.Round(temp.GC * cscale)));
                                            outputBuf8[poffst + 2] = (byte)Math.Max(0, Math.Min(255, Math.Round(temp.RC * cscale)));
                                        }
                                    }
                                }
                                else
                                {
                                    var cscale = Tool.GetSaftFloat(10);
                                    for (int y = startY; y <= endY; y++)
                                    {
                                        int yoff1 = (y - startExtentY) * Width;
                                        int yoff2 = y * Width;
                                        for (int x = 0; x < Width; x++)
                                        {
                                            var temp = ipt[yoff1 + x].ToXyz65().ToAdobeRgb();
                                            var poffst = (yoff2 + x) * 3;
                                            outputBuf16[poffst + 0] = (ushort)Math.Max(0, Math.Min(65535, Math.Round(temp.RC * cscale)));
                                            outputBuf16[poffst + 1] = (ushort)Math.Max(0, Math.Min(65535, Math.Round(temp.GC * cscale)));
                                            outputBuf16[poffst + 2] = (ushort)Math.Max(0, Math.Min(65535, Math.Round(temp.BC * cscale)));
                                        }
                                    }
                                }
                                break;
                            }
                        case ColorSpace.ProRgb:
                            {
                                if (isBits8)
                                {
                                    var cscale = Tool.GetSaftInt(6);
                                    for (int y = startY; y <= endY; y++)
                                    {
                                        int yoff1 = (y - startExtentY) * Width;
                                        int yoff2 = y * Width;
                                        for (int x = 0; x < Width; x++)
                                        {
                                            // The ProRgb path passes through ToXyz50 between the
                                            // D65 XYZ stage and ToProPhotoRgb, since that space is
                                            // defined on a D50 white.
                                            var temp = ipt[yoff1 + x].ToXyz65().ToXyz50().ToProPhotoRgb();
                                            var poffst = (yoff2 + x) * 3;
                                            outputBuf8[poffst + 0] = (byte)Math.Max(0, Math.Min(255, Math.Round(temp.BC * cscale)));
                                            outputBuf8[poffst + 1] = (byte)Math.Max(0, Math.Min(255, Math.Round(temp.GC * cscale)));
                                            outputBuf8[poffst + 2] = (byte)Math.Max(0, Math.Min(255, Math.Round(temp.RC * cscale)));
                                        }
                                    }
                                }
                                else
                                {
                                    var cscale = Tool.GetSaftFloat(10);
                                    for (int y = startY; y <= endY; y++)
                                    {
                                        int yoff1 = (y - startExtentY) * Width;
                                        int yoff2 = y * Width;
                                        for (int x = 0; x < Width; x++)
                                        {
                                            var temp = ipt[yoff1 + x].ToXyz65().ToXyz50().ToProPhotoRgb();
                                            var poffst = (yoff2 + x) * 3;
                                            outputBuf16[poffst + 0] = (ushort)Math.Max(0, Math.Min(65535, Math.Round(temp.RC * cscale)));
                                            outputBuf16[poffst + 1] = (ushort)Math.Max(0, Math.Min(65535, Math.Round(temp.GC * cscale)));
                                            outputBuf16[poffst + 2] = (ushort)Math.Max(0, Math.Min(65535, Math.Round(temp.BC * cscale)));
                                        }
                                    }
                                }
                                break;
                            }
                        // sRGB output is scaled by 255 or 65535 directly.
                        case ColorSpace.Srgb:
                            {
                                if (isBits8)
                                {
                                    for (int y = startY; y <= endY; y++)
                                    {
                                        int yoff1 = (y - startExtentY) * Width;
                                        int yoff2 = y * Width;
                                        for (int x = 0; x < Width; x++)
                                        {
                                            var temp = ipt[yoff1 + x].ToXyz65().ToSrgb();
                                            var poffst = (yoff2 + x) * 3;
                                            outputBuf8[poffst + 0] = (byte)Math.Max(0, Math.Min(255, Math.Round(temp.BC * 255)));
                                            outputBuf8[poffst + 1] = (byte)Math.Max(0, Math.Min(255, Math.Round(temp.GC * 255)));
                                            outputBuf8[poffst + 2] = (byte)Math.Max(0, Math.Min(255, Math.Round(temp.RC * 255)));
                                        }
                                    }
                                }
                                else
                                {
                                    for (int y = startY; y <= endY; y++)
                                    {
                                        int yoff1 = (y - startExtentY) * Width;
                                        int yoff2 = y * Width;
                                        for (int x = 0; x < Width; x++)
                                        {
                                            var temp = ipt[yoff1 + x].ToXyz65().ToSrgb();
                                            var poffst = (yoff2 + x) * 3;
                                            outputBuf16[poffst + 0] = (ushort)Math.Max(0, Math.Min(65535, Math.Round(temp.RC * 65535)));
                                            outputBuf16[poffst + 1] = (ushort)Math.Max(0, Math.Min(65535, Math.Round(temp.GC * 65535)));
                                            outputBuf16[poffst + 2] = (ushort)Math.Max(0, Math.Min(65535, Math.Round(temp.BC * 65535)));
                                        }
                                    }
                                }
                                break;
                            }
                        // Any other colour space throws from inside the band callback.
                        default:
                            {
                                throw new InvalidDataException("Export color space error.");
                            }
                    }
                }
            }))
            {
            }

            // Bgr24 rows are Width × 3 bytes and Rgb48 rows Width × 6 bytes, since the stride is
            // given in bytes; histogram mode allocates neither buffer and reaches the null return.
            if (outputBuf8 != null)
            {
                return BitmapSource.Create(Width, Height, 96, 96, PixelFormats.Bgr24, null, outputBuf8, Width * 3);
            }
            else if (outputBuf16 != null)
            {
                return BitmapSource.Create(Width, Height, 96, 96, PixelFormats.Rgb48, null, outputBuf16, Width * 2 * 3);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a new targetWidth × targetHeight image by mapping each target pixel to a source
        /// position through scale, offsets, rotation, the trapezia, horTrapezia and saddle remaps
        /// and a per-channel scale from redCA, greenCA and blueCA, sampling by area averaging when
        /// scale &gt; 1 and bicubic weights otherwise, then applying vignette. With none of those
        /// corrections active it uses separable precomputed tables for averaging, or a plain copy
        /// at scale 1. The result is cached in ObjectPool.
        /// </summary>
        public FloatImage Resize(double redCA, double greenCA, double blueCA, int sourceOffsetX, int sourceOffsetY, int targetWidth, int targetHeight, double scale, double rotate, double trapezia, double horTrapezia, double saddle, double vignette, double vignetteCenter)
        {
            // The cache key mixes this instance's hash with every parameter by repeated × 33; the
            // arithmetic wraps on overflow in the default unchecked context.
            int resizeHashCode = (((((((((((((GetHashCode() * 33 + redCA.GetHashCode()) * 33 + greenCA.GetHashCode()) * 33 + blueCA.GetHashCode()) * 33 +
                sourceOffsetX) * 33 + sourceOffsetY) * 33 +
                targetWidth) * 33 + targetHeight) * 33 +
                scale.GetHashCode()) * 33 + rotate.GetHashCode()) * 33 +
                trapezia.GetHashCode()) * 33 + horTrapezia.GetHashCode()) * 33 +
                saddle.GetHashCode()) * 33 + vignette.GetHashCode()) * 33 +
                vignetteCenter.GetHashCode();

            if (ObjectPool.Get(resizeHashCode) is FloatImage resizeTarget) return resizeTarget;

            resizeTarget = new FloatImage();
            resizeTarget.Width = targetWidth;
            resizeTarget.Height = targetHeight;
            resizeTarget.Data = new float[resizeTarget.Width * resizeTarget.Height * 3];

            // scale is source pixels per target pixel; above 1 each target pixel averages a scale
            // × scale source area, otherwise a 4 × 4 bicubic neighbourhood is interpolated.
            bool isAverage = scale > 1;
            float resizeScale = (float)scale;
            // Centre of target pixel 0 in source coordinates, shifted by the source offset.
            float resizeRegionX = (float)(scale * 0.5 + sourceOffsetX);
            float resizeRegionY = (float)(scale * 0.5 + sourceOffsetY);

            // Aberration values are shifted so the smallest is zero: (−1, 0, 2) becomes (0, 1, 3).
            bool isChromaticAberration = redCA != 0 || greenCA != 0 || blueCA != 0;

            double minCA = Math.Min(redCA, Math.Min(greenCA, blueCA));
            if (minCA < 0)
            {
                redCA -= minCA;
                greenCA -= minCA;
                blueCA -= minCA;
            }

            double spaceW, spaceH, scaleL, spaceWt, spaceHt, timgScale, spaceWb, spaceHb, spaceWScale;
            // Each channel samples a source area shrunk by twice its aberration value along the
            // longer side, keeping the aspect ratio, and the ratio to the full size becomes that
            // channel's scale: with Width 6000 and redCA 3 the red area is 5994 wide and rScale is
            // 0.999.
            if (Width >= Height)
            {
                spaceW = Width - redCA * 2;
                spaceH = spaceW * Height / Width;
                scaleL = spaceW / Width;
                spaceWt = Width - greenCA * 2;
                spaceHt = spaceWt * Height / Width;
                timgScale = spaceWt / Width;
                spaceWb = Width - blueCA * 2;
                spaceHb = spaceWb * Height / Width;
                spaceWScale = spaceWb / Width;
            }
            else
            {
                spaceH = Height - redCA * 2;
                spaceW = spaceH * Width / Height;
                scaleL = spaceH / Height;
                spaceHt = Height - greenCA * 2;
                spaceWt = spaceHt * Width / Height;
                timgScale = spaceHt / Height;
                spaceHb = Height - blueCA * 2;
                spaceWb = spaceHb * Width / Height;
                spaceWScale = spaceHb / Height;
            }

            float rScale = (float)scaleL;
            float gScale = (float)timgScale;
            float bScale = (float)spaceWScale;

            float rXoffset, rYoffset, gXoffset, gYoffset, bXoffset, bYoffset;
            // Offsets centre each shrunk area. For averaging they also subtract half a footprint
            // so positions mark its top-left corner: with no aberration, target x maps to xp ×
            // scale + sourceOffsetX. For bicubic they subtract half a pixel, so at scale 1 target
            // x lands exactly on source pixel xp + sourceOffsetX.
            if (isAverage)
            {
                rXoffset = (float)((Width - (spaceW) - (scale * scaleL)) * 0.5);
                rYoffset = (float)((Height - (spaceH) - (scale * scaleL)) * 0.5);
                gXoffset = (float)((Width - (spaceWt) - (scale * timgScale)) * 0.5);
                gYoffset = (float)((Height - (spaceHt) - (scale * timgScale)) * 0.5);
                bXoffset = (float)((Width - (spaceWb) - (scale * spaceWScale)) * 0.5);
                bYoffset = (float)((Height - (spaceHb) - (scale * spaceWScale)) * 0.5);
            }
            else
            {
                rXoffset = (float)((Width - spaceW - 1) * 0.5);
                rYoffset = (float)((Height - spaceH - 1) * 0.5);
                gXoffset = (float)((Width - spaceWt - 1) * 0.5);
                gYoffset = (float)((Height - spaceHt - 1) * 0.5);
                bXoffset = (float)((Width - spaceWb - 1) * 0.5);
                bYoffset = (float)((Height - spaceHb - 1) * 0.5);
            }


            // A footprint of width scale touches at most floor(scale + 2) source pixels per axis;
            // scale 2.5 gives 4.
            int averageMaxLen = (int)Math.Floor(scale + 2);
            // The coverage weights of one footprint sum to scale², so this factor turns the
            // weighted sum into a mean.
            float averageScale = (float)(1 / scale / scale);
            float[] averageTable = null;

            if (isAverage)
            {
                // Coverage weights per footprint start position, quantised to hundredths of a
                // pixel: row i starts with 1 − i/100 for the first pixel, then whole pixels, then
                // the remainder. For scale 2.5 and start fraction 0.3 the row is 0.7, 1, 0.8, 0,
                // summing to 2.5; entries after the remainder stay 0.
                averageTable = new float[100 * averageMaxLen];
                for (int i = 0; i < 100; i++)
                {
                    float left = (float)(i / 100.0);
                    float cScale = (float)(1 - left);
                    averageTable[i * averageMaxLen] = cScale;
                    float right = (float)(scale - cScale);
                    for (int j = 1; j < averageMaxLen; j++)
                    {
                        if (right > 1)
                        {
                            averageTable[i * averageMaxLen + j] = 1;
                            right -= 1;
                        }
                        else
                        {
                            averageTable[i * averageMaxLen + j] = right;
                            right = (float)0;
                            break;
                        }
                    }
                }
            }

            float halfWidthF = (float)(Width * 0.5);
            float halfHeightF = (float)(Height * 0.5);
            double halfWidthD = Width * 0.5;
            double halfHeightD = Height * 0.5;
            float sourceWidthF = Width;
            float sourceHeightF = Height;

            int height_1 = Height - 1;
            int width_1 = Width - 1;
            int widthX3 = Width * 3;
            int targetWidthX3 = targetWidth * 3;

            // Rotation by rotate degrees about the image centre; sine and cosine are computed once
            // for all pixels.
            var isRotate = rotate != 0;
            float rotateSin = (float)Math.Sin(rotate * Math.PI / 180);
            float rotateCos = (float)Math.Cos(rotate * Math.PI / 180);

            // trapezia 1 disables the vertical trapezia remap. Otherwise row y is resampled over a
            // span whose width runs linearly from trapezia_WidthWithY_Add at the top to Add + Mul
            // × (Height − 1) at the bottom: for trapezia > 1 from Width × trapezia down to Width,
            // for trapezia < 1 from Width up to Width × (2 − trapezia). y itself is first remapped
            // by the quadratic with coefficients trapeziaY2, trapeziaY1, trapeziaY0.
            var isTrapezia = trapezia != 1;
            float trapezia_WidthWithY_Add, trapezia_WidthWithY_Mul, trapeziaY2, trapeziaY1, trapeziaY0;
            if (trapezia > 1)
            {
                var trapezia_WidthWithY_Start = Width * trapezia;
                trapezia_WidthWithY_Mul = (float)((Width - trapezia_WidthWithY_Start) / (Height - 1));
                trapezia_WidthWithY_Add = (float)(trapezia_WidthWithY_Start);
                var trapeziaScale = 2 - trapezia;
                trapeziaY2 = (float)((1 - trapeziaScale) / Height);
                trapeziaY1 = (float)(((1 - trapeziaScale) / Height) * -Height + trapeziaScale);
                trapeziaY0 = (float)(-Height * trapeziaScale + Height - (trapezia * Height - Height) * 0.5);
            }
            else
            {
                var trapezia_WidthWithY_End = Width * (2 - trapezia);
                trapezia_WidthWithY_Mul = (float)((trapezia_WidthWithY_End - Width) / (Height - 1));
                trapezia_WidthWithY_Add = (float)(Width);
                var trapeziaScale = 1 / (2 - trapezia);
                trapeziaY2 = (float)((trapeziaScale - 1) / Height);
                trapeziaY1 = (float)(1);
                trapeziaY0 = (float)((Height - Height * trapezia) * 0.5);
            }

            // The same construction with axes swapped for horTrapezia: column x is resampled over
            // a height span that changes linearly across the width, after a quadratic remap of x.
            var isHorTrapezia = horTrapezia != 1;
            float horTrapezia_HeightWithX_Add, horTrapezia_HeightWithX_Mul, hortrapeziaX2, hortrapeziaX1, hortrapeziaX0;
            if (horTrapezia > 1)
            {
                var horTrapezia_HeightWithX_Start = Height * horTrapezia;
                horTrapezia_HeightWithX_Mul = (float)((Height - horTrapezia_HeightWithX_Start) / (Width - 1));
                horTrapezia_HeightWithX_Add = (float)(horTrapezia_HeightWithX_Start);
                double hortrapeziaScale = (float)(2 - horTrapezia);
                hortrapeziaX2 = (float)((1 - hortrapeziaScale) / Width);
                hortrapeziaX1 = (float)(((1 - hortrapeziaScale) / Width) * -Width + hortrapeziaScale);
                hortrapeziaX0 = (float)(-Width * hortrapeziaScale + Width - (horTrapezia * Width - Width) * 0.5);
            }
            else
            {
                var horTrapezia_HeightWithX_End = Height * (2 - horTrapezia);
                horTrapezia_HeightWithX_Mul = (float)((horTrapezia_HeightWithX_End - Height) / (Width - 1));
                horTrapezia_HeightWithX_Add = (float)(Height);
                double hortrapeziaScale = (float)(1 / (2 - horTrapezia));
                hortrapeziaX2 = (float)((hortrapeziaScale - 1) / Width);
                hortrapeziaX1 = (float)(1);
                hortrapeziaX0 = (float)((Width - Width * horTrapezia) * 0.5);
            }

            // Saddle maps radius r from the centre to r / saddle + (saddle − 1) r² / (R × saddle),
            // which leaves radius R unchanged; R is the half-diagonal for saddle > 1 and half the
            // shorter side otherwise. For 6000 × 4000 with saddle 1.1, R ≈ 3605.6 and radii near
            // the centre shrink by about 1 / 1.1.
            var isSaddle = saddle != 1;
            float saddleCoff;
            float saddleCoff2;
            if (saddle > 1)
            {
                var saddleMaxRadius = Math.Sqrt((Width * Width / 4.0) + (Height * Height / 4.0));
                saddleCoff = (float)((1 - saddle) / saddle + 1);
                saddleCoff2 = (float)((-(1 - saddle) / (saddleMaxRadius * saddle)));
            }
            else
            {
                var saddleMaxRadius = Math.Min(Width / 2.0, Height / 2.0);
                saddleCoff = (float)((1 - saddle) / saddle + 1);
                saddleCoff2 = (float)((-(1 - saddle) / (saddleMaxRadius * saddle)));
            }

            // Vignette gain is 1 inside the start radius and 1 + coff × (d − start)² beyond it,
            // reaching exactly vignette at the half-diagonal: for vignette 1.5 and vignetteCenter
            // 0.5 the gain is 1.125 halfway from the start radius to the corner.
            var isVignette = vignette != 1;
            double radius = Math.Sqrt(((Width / 2.0) * (Width / 2.0)) + ((Height / 2.0) * (Height / 2.0)));
            float vignetteStartRadius = (float)(radius * vignetteCenter);
            float vignetteCoff = (float)((vignette - 1) / (Math.Pow(radius - (radius * vignetteCenter), 2)));

            // With no per-pixel geometry every target row and column maps to fixed source rows and
            // columns, which the two fast paths rely on.
            bool isFastResize = !isChromaticAberration && !isRotate && !isTrapezia && !isHorTrapezia && !isSaddle && !isVignette;

            // Fast averaging precomputes, per target row and per target column, averageMaxLen
            // clamped source offsets and their coverage weights; each target pixel is then a
            // weighted sum over the outer product of the two lists. The red offsets serve all
            // channels because with no aberration they are equal.
            if (isFastResize && isAverage)
            {
                var ySourceTable = new int[targetHeight * averageMaxLen];
                var yCoffTable = new float[targetHeight * averageMaxLen];
                var fastYOffset = resizeRegionY + rYoffset;
                ParallelHelper.For(0, targetHeight, y =>
                {
                    var yreal = y * resizeScale + fastYOffset;
                    int yOffset = (int)yreal;
                    // The fractional start is truncated to hundredths to pick the averageTable
                    // row.
                    var yrealoffset = (int)((yreal - yOffset) * 100) * averageMaxLen;
                    for (int i = 0; i < averageMaxLen; i++)
                    {
                        var currentOffset = y * averageMaxLen + i;
                        yCoffTable[currentOffset] = averageTable[yrealoffset + i];
                        ySourceTable[currentOffset] = Math.Min(height_1, Math.Max(0, yOffset + i)) * widthX3;
                    }
                });

                var xSourceTable = new int[targetWidth * averageMaxLen];
                var xCoffTable = new float[targetWidth * averageMaxLen];
                var fastXOffset = resizeRegionX + rXoffset;
                ParallelHelper.For(0, targetWidth, x =>
                {
                    var xreal = x * resizeScale + fastXOffset;
                    int xOffset = (int)xreal;
                    var xrealoffset = (int)((xreal - xOffset) * 100) * averageMaxLen;
                    for (int i = 0; i < averageMaxLen; i++)
                    {
                        var currentOffset = x * averageMaxLen + i;
                        xCoffTable[currentOffset] = averageTable[xrealoffset + i];
                        xSourceTable[currentOffset] = Math.Min(width_1, Math.Max(0, xOffset + i)) * 3;
                    }
                });

                ParallelHelper.For(0, targetHeight, yp =>
                {
                    var offsetY = yp * averageMaxLen;
                    var offsetYp = yp * targetWidthX3;
                    for (int xp = 0; xp < targetWidth; xp++)
                    {
                        var offsetX = xp * averageMaxLen;
                        var offsetXp = offsetYp + xp * 3;
                        float R = 0, G = 0, B = 0;
                        for (int i = 0; i < averageMaxLen; i++)
                        {
                            var yTableOffset = offsetY + i;
                            var ySourceOffset = ySourceTable[yTableOffset];
                            var yCoff = yCoffTable[yTableOffset];
                            for (int j = 0; j < averageMaxLen; j++)
                            {
                                var xTableOffset = offsetX + j;
                                var averagePixOffset = ySourceOffset + xSourceTable[xTableOffset];
                                var surf = xCoffTable[xTableOffset] * yCoff;
                                // The variables named B, G and R accumulate Data positions 0, 1
                                // and 2 and are written back to the same positions, so channel
                                // order is preserved.
                                B += surf * Data[averagePixOffset];
                                G += surf * Data[averagePixOffset + 1];
                                R += surf * Data[averagePixOffset + 2];
                            }
                        }
                        resizeTarget.Data[offsetXp + 0] = B * averageScale;
                        resizeTarget.Data[offsetXp + 1] = G * averageScale;
                        resizeTarget.Data[offsetXp + 2] = R * averageScale;
                    }
                });
            }
            else
            if (isFastResize && resizeScale == 1)
            {
                // At scale exactly 1 the target is a straight copy of the window starting at
                // (sourceOffsetX, sourceOffsetY); nothing is clamped, so the window must lie
                // inside the source.
                int sourceOffset = (sourceOffsetY * Width + sourceOffsetX) * 3;
                ParallelHelper.For(0, targetHeight, yp =>
                {
                    var poffst = yp * widthX3 + sourceOffset;
                    var poffst2 = yp * targetWidthX3;
                    for (int xp2 = 0; xp2 < targetWidthX3; xp2 += 3)
                    {
                        var srcpoffst = poffst + xp2;
                        var targetpoffst = poffst2 + xp2;
                        resizeTarget.Data[targetpoffst] = Data[srcpoffst];
                        resizeTarget.Data[targetpoffst + 1] = Data[srcpoffst + 1];
                        resizeTarget.Data[targetpoffst + 2] = Data[srcpoffst + 2];
                    }
                });
            }
            else
            {
                // General path: each target pixel's source position is computed on its own; it
                // also handles scales of 1 or less when a correction is active, and enlargement
                // without one.
                int startY = 0;
                int endY = targetHeight;
                ParallelHelper.For(startY, endY, yp =>
                {
                    for (int xp = 0; xp < targetWidth; xp++)
                    {
                        float rsY = yp * resizeScale + resizeRegionY;
                        float rsX = xp * resizeScale + resizeRegionX;
                        float rsYt, rsXt;
                        // The remaps apply in a fixed order, rotation, trapezia, horTrapezia, then
                        // saddle, each acting on the previous result; changing the order changes
                        // the output geometry.
                        if (isRotate)
                        {
                            rsYt = rsY - halfHeightF;
                            rsXt = rsX - halfWidthF;
                            rsX = (rsYt * rotateSin + rsXt * rotateCos) + halfWidthF;
                            rsY = (rsYt * rotateCos - rsXt * rotateSin) + halfHeightF;
                        }
                        if (isTrapezia)
                        {
                            rsY = rsY * rsY * trapeziaY2 + rsY * trapeziaY1 + trapeziaY0;
                            rsX = (rsX - halfWidthF) * (sourceWidthF / (trapezia_WidthWithY_Mul * rsY + trapezia_WidthWithY_Add)) + halfWidthF;
                        }
                        if (isHorTrapezia)
                        {
                            rsX = rsX * rsX * hortrapeziaX2 + rsX * hortrapeziaX1 + hortrapeziaX0;
                            rsY = (rsY - halfHeightF) * (sourceHeightF / (horTrapezia_HeightWithX_Mul * rsX + horTrapezia_HeightWithX_Add)) + halfHeightF;
                        }
                        if (isSaddle)
                        {
                            var t = rsY - halfHeightD;
                            var r = rsX - halfWidthD;
                            var rad = Math.Atan2(t, r);
                            var tc = (r * r) + (t * t);
                            var d2 = saddleCoff * Math.Sqrt(tc) + saddleCoff2 * tc;
                            rsY = (float)((Math.Sin(rad) * d2) + halfHeightD);
                            rsX = (float)((Math.Cos(rad) * d2) + halfWidthD);
                        }

                        // Per-channel positions differ only through the aberration scales and
                        // offsets; with all three values zero they coincide.
                        float rsourceOffsetY = (rsY * rScale) + rYoffset;
                        float rsourceOffsetX = (rsX * rScale) + rXoffset;
                        float gsourceOffsetY = (rsY * gScale) + gYoffset;
                        float gsourceOffsetX = (rsX * gScale) + gXoffset;
                        float bsourceOffsetY = (rsY * bScale) + bYoffset;
                        float bsourceOffsetX = (rsX * bScale) + bXoffset;

                        float R = 0, G = 0, B = 0;

                        // Averaging per channel over its footprint; a negative position truncates
                        // toward zero, so its fractional part is negative and is clamped to 0
                        // before indexing averageTable.
                        if (isAverage)
                        {
                            int top2Index = (int)rsourceOffsetY;
                            int left2Index = (int)rsourceOffsetX;
                            int gtop2Index = (int)gsourceOffsetY;
                            int gleft2Index = (int)gsourceOffsetX;
                            int btop2Index = (int)bsourceOffsetY;
                            int bleft2Index = (int)bsourceOffsetX;
                            int uIndex = (int)(Math.Max(0, rsourceOffsetY - top2Index) * 100) * averageMaxLen;
                            int vIndex = (int)(Math.Max(0, rsourceOffsetX - left2Index) * 100) * averageMaxLen;
                            int gvIndex = (int)(Math.Max(0, gsourceOffsetY - gtop2Index) * 100) * averageMaxLen;
                            int gwIndex = (int)(Math.Max(0, gsourceOffsetX - gleft2Index) * 100) * averageMaxLen;
                            int bvIndex = (int)(Math.Max(0, bsourceOffsetY - btop2Index) * 100) * averageMaxLen;
                            int bwIndex = (int)(Math.Max(0, bsourceOffsetX - bleft2Index) * 100) * averageMaxLen;
                            for (int my = 0; my < averageMaxLen; my++)
                            {
                                var uIndexMy = averageTable[uIndex + my];
                                var gvIndexMy = averageTable[gvIndex + my];
                                var bvIndexMy = averageTable[bvIndex + my];
                                for (int mx = 0; mx < averageMaxLen; mx++)
                                {
                                    // Source rows and columns are clamped, repeating edge pixels
                                    // for footprints that reach past the image.
                                    R += uIndexMy * averageTable[vIndex + mx] * Data[Math.Min(height_1, Math.Max(0, top2Index + my)) * widthX3 + Math.Min(width_1, Math.Max(0, left2Index + mx)) * 3 + 0];
                                    G += gvIndexMy * averageTable[gwIndex + mx] * Data[Math.Min(height_1, Math.Max(0, gtop2Index + my)) * widthX3 + 1 + Math.Min(width_1, Math.Max(0, gleft2Index + mx)) * 3];
                                    B += bvIndexMy * averageTable[bwIndex + mx] * Data[Math.Min(height_1, Math.Max(0, btop2Index + my)) * widthX3 + 2 + Math.Min(width_1, Math.Max(0, bleft2Index + mx)) * 3];
                                }
                            }
                            R *= averageScale;
                            G *= averageScale;
                            B *= averageScale;
                        }
                        else
                        {
                            // Bicubic sampling: 4 × 4 taps from one pixel before to two after the
                            // truncated position, weighted by the table rows for each fractional
                            // part; uIndex and vIndex serve blue, the 1-suffixed indices green and
                            // the 2-suffixed ones red.
                            int bleftModifyIndex = (int)bsourceOffsetX;
                            int btopModifyIndex = (int)bsourceOffsetY;
                            int gtopModifyIndex = (int)gsourceOffsetY;
                            int gleftModifyIndex = (int)gsourceOffsetX;
                            int topModifyIndex = (int)rsourceOffsetY;
                            int leftModifyIndex = (int)rsourceOffsetX;
                            int uIndex = (int)(Math.Max(0, bsourceOffsetY - btopModifyIndex) * BicubicNumberF) * 4;
                            int vIndex = (int)(Math.Max(0, bsourceOffsetX - bleftModifyIndex) * BicubicNumberF) * 4;
                            int vIndex1 = (int)(Math.Max(0, gsourceOffsetY - gtopModifyIndex) * BicubicNumberF) * 4;
                            int wIndex1 = (int)(Math.Max(0, gsourceOffsetX - gleftModifyIndex) * BicubicNumberF) * 4;
                            int vIndex2 = (int)(Math.Max(0, rsourceOffsetY - topModifyIndex) * BicubicNumberF) * 4;
                            int wIndex2 = (int)(Math.Max(0, rsourceOffsetX - leftModifyIndex) * BicubicNumberF) * 4;

                            B = 0;
                            G = 0;
                            R = 0;
                            for (int y = 0; y < 4; y++)
                            {
                                var V = BicubicTable[uIndex + y];
                                var V1 = BicubicTable[vIndex1 + y];
                                var V2 = BicubicTable[vIndex2 + y];
                                // Adding 2 or 1 to the row offset selects the blue or green value
                                // of each tapped pixel.
                                var uIndexModifyYOffset = Math.Min(height_1, Math.Max(0, y - 1 + btopModifyIndex)) * widthX3 + 2;
                                var vIndexModifyYOffset = Math.Min(height_1, Math.Max(0, y - 1 + gtopModifyIndex)) * widthX3 + 1;
                                var wIndexModifyYOffset = Math.Min(height_1, Math.Max(0, y - 1 + topModifyIndex)) * widthX3;
                                for (int x = 0; x < 4; x++)
                                {
                                    var uIndexModifyOffset = uIndexModifyYOffset + Math.Min(width_1, Math.Max(0, x - 1 + bleftModifyIndex)) * 3;
                                    var vIndexModifyOffset = vIndexModifyYOffset + Math.Min(width_1, Math.Max(0, x - 1 + gleftModifyIndex)) * 3;
                                    var wIndexModifyOffset = wIndexModifyYOffset + Math.Min(width_1, Math.Max(0, x - 1 + leftModifyIndex)) * 3;
                                    B += Data[uIndexModifyOffset] * BicubicTable[vIndex + x] * V;
                                    G += Data[vIndexModifyOffset] * BicubicTable[wIndex1 + x] * V1;
                                    R += Data[wIndexModifyOffset] * BicubicTable[wIndex2 + x] * V2;
                                }
                            }
                        }

                        // The vignette distance is measured from the green channel's source
                        // position.
                        if (isVignette)
                        {
                            var dx = gsourceOffsetX - halfWidthF;
                            var dy = gsourceOffsetY - halfHeightF;
                            var distance = (float)Math.Sqrt(dx * dx + dy * dy);
                            var radiusN = distance - vignetteStartRadius;
                            if (radiusN > 0)
                            {
                                var radiusNValu = radiusN * radiusN * vignetteCoff + 1;
                                B *= radiusNValu;
                                G *= radiusNValu;
                                R *= radiusNValu;
                            }
                        }

                        // This path clamps every channel to [0, 1]; the fast paths store their
                        // sums unclamped.
                        var pOffset = (yp * targetWidth + xp) * 3;
                        resizeTarget.Data[pOffset] = Math.Max(0, Math.Min(1, R));
                        resizeTarget.Data[pOffset + 1] = Math.Max(0, Math.Min(1, G));
                        resizeTarget.Data[pOffset + 2] = Math.Max(0, Math.Min(1, B));
                    }
                });
            }
            // Cached under the parameter hash, so a repeat call with the same arguments on the
            // same instance returns this object.
            ObjectPool.Add(resizeHashCode, resizeTarget);
            return resizeTarget;
        }
    }
}

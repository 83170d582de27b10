// Stand-in for the product's native library, which is not rebuilt here: its dcraw-style raw
// decoder and its Direct3D 9 renderer, which draws the adjusted photo into the surface shown
// through D3DImage.SetBackBuffer. This stand-in renders nothing, so the frame it reports is
// empty, and it cannot decode raw files. Its surface stays invalid (zero), so the views skip
// D3DImage.AddDirtyRect, which needs a back buffer.
using System;
using System.IO;

namespace Zalvovex.Core
{
    /// <summary>
    /// Plain stand-in for the native renderer and raw decoder. Only the members the program calls
    /// are here.
    /// </summary>
    public static class DllProxy
    {
        static FloatImage effectSource;

        /// <summary>
        /// The render surface. Its handle stays zero, as nothing is drawn.
        /// </summary>
        public static SurfaceHandle Surface { get; } = new SurfaceHandle();

        /// <summary>
        /// Key of the image held as effect source. It starts at a value the caller's hash is not
        /// expected to give, so the first render always sets the source.
        /// </summary>
        public static int CurSurfaceKey { get; set; } = int.MinValue;

        /// <summary>
        /// Keeps the resized image that later GetEffect calls render.
        /// </summary>
        public static void SetEffectSource(FloatImage image, bool isFit)
        {
            effectSource = image;
        }

        /// <summary>
        /// Takes the adjustment values for a render of the effect source. With no renderer,
        /// nothing is drawn.
        /// </summary>
        public static void GetEffect(double denoise, double dehaze, double atmosphere, double black, double exposureScale,
            bool isCorr, double[] rgb2lms, int rgb2lmsHash, bool hasCat, double[] cat, double styleLevel, int catHash,
            double blurRadius, double blurDetail, double usmAmount, double usmRadius, double usmThreshold,
            double clarity, double clarityRadius,
            double saturation, double saturationHighlight, double saturationLight, double saturationDark, double saturationShadow,
            double saturationGreen, double saturationMagenta, double saturationBlue, double saturationYellow,
            double balanceGreenMagenta, double balanceBlueYellow,
            double brightness, double highlight, double light, double dark, double shadow,
            double luminanceGreen, double luminanceMagenta, double luminanceBlue, double luminanceYellow,
            double greenMagentaHighlight, double blueYellowHighlight, double greenMagentaLight, double blueYellowLight,
            double greenMagentaDark, double blueYellowDark, double greenMagentaShadow, double blueYellowShadow,
            double greenMagentaGreen, double blueYellowGreen, double greenMagentaMagenta, double blueYellowMagenta,
            double greenMagentaBlue, double blueYellowBlue, double greenMagentaYellow, double blueYellowYellow,
            double contrast, int maskType, double maskStart, double maskEnd)
        {
        }

        /// <summary>
        /// Fills the 256-bin luminance and hue histograms of the last frame inside the fractional
        /// rectangle. The frame is empty, so both are zeroed.
        /// </summary>
        public static void GetHis(int[] lum, int[] hue, double x, double y, double w, double h)
        {
            Array.Clear(lum, 0, lum.Length);
            Array.Clear(hue, 0, hue.Length);
        }

        /// <summary>
        /// Reads the last frame back as IPT floats, four a pixel. The frame is empty, so the
        /// surface stays 0 by 0.
        /// </summary>
        public static void GetIptSurface()
        {
        }

        public static IntPtr IptBuffer { get; }

        public static int IptSurfaceWidth { get; }

        public static int IptSurfaceHeight { get; }

        /// <summary>
        /// Raw file information comes from the native decoder.
        /// </summary>
        public static CameraInfo GetRawInfo(FileInfo file)
        {
            throw new NotSupportedException("Raw files need the native library. " + file.FullName);
        }

        /// <summary>
        /// Runs the native decoder with dcraw-style arguments; image, camMul, thumbnail and
        /// thumbnailLength receive its output.
        /// </summary>
        public static unsafe void ReadRaw(string[] argv, void* arg0, void* arg1, float* image, float* camMul,
            void* arg4, void* arg5, void* arg6, void* arg7, void* arg8, void* arg9, void* arg10, void* arg11, void* arg12,
            byte* thumbnail, int* thumbnailLength)
        {
            throw new NotSupportedException("Raw files need the native library. " + argv[argv.Length - 1]);
        }
    }
}

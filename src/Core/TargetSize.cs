/*
 * Describes how a photo is cut and downscaled for output: a source offset, an output size in
 * pixels and the divisor between source and output pixels. The photo constructor derives these
 * from the preset's crop rectangle or from the whole image. Equality compares all five values
 * exactly.
 */
using System;
using System.Windows;
using System.Windows.Media.Effects;

namespace Zalvovex.Core
{
    /// <summary>
    /// TargetSize
    /// </summary>
    public struct TargetSize
    {
        public int XP { get; set; }
        public int YP { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public double Scale { get; set; }
        public TargetSize(int xv, int yv, int wv, int hv, double sv)
            : this()
        {
            XP = xv;
            YP = yv;
            Width = wv;
            Height = hv;
            Scale = sv;
        }
        /// <summary>
        /// Scale is the larger of the two source-to-limit ratios, so both output sides fit the
        /// limits. Example: an uncropped 4000×3000 photo with limits 800×800 gives ratios 5 and
        /// 3.75, so Scale is 5 and the output is 800×600.
        /// </summary>
        public TargetSize(Photo photo, int maxWidth, int maxHeight, bool isCrop, bool isEnlarge)
            : this()
        {
            if (isCrop)
            {
                var cropRect = photo.CreatePreset().GetCropRect(photo.Info.Width, photo.Info.Height);
                Scale = Math.Max((double)cropRect.Width / (double)maxWidth, (double)cropRect.Height / (double)maxHeight);
                // Unless enlargement is allowed, Scale is held at 1 or more, so a crop smaller
                // than the limits keeps its own size.
                if (!isEnlarge) Scale = Math.Max(1, Scale);
                XP = cropRect.X;
                YP = cropRect.Y;
                Width = (int)(cropRect.Width / Scale);
                Height = (int)(cropRect.Height / Scale);
            }
            else
            {
                XP = 0;
                YP = 0;
                double scaleX = (double)photo.Info.Width / (double)maxWidth, scaleY = (double)photo.Info.Height / (double)maxHeight;
                // The uncropped branch always clamps Scale at 1. A 400×300 photo with limits
                // 800×800 gets Scale 1 and stays 400×300.
                Scale = Math.Max(1, Math.Max(scaleX, scaleY));
                Width = (int)(photo.Info.Width / Scale);
                Height = (int)(photo.Info.Height / Scale);
            }
        }
        public override int GetHashCode()
        {
            // Integer overflow wraps in the default unchecked context, so large sizes still give a
            // hash.
            return (((XP * 33 + YP) * 33 + Width) * 33 + Height) * 33 + Scale.GetHashCode();
        }
        public override bool Equals(object obj)
        {
            if (obj is TargetSize)
            {
                TargetSize ts = (TargetSize)obj;
                return ts.XP == XP && ts.YP == YP && ts.Width == Width && ts.Height == Height && ts.Scale == Scale;
            }
            else return false;
        }
        public static bool operator ==(TargetSize a, TargetSize b)
        {
            return a.Equals(b);
        }
        public static bool operator !=(TargetSize a, TargetSize b)
        {
            return !a.Equals(b);
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace Zalvovex.Core
{
    /// <summary>
    /// Shared helpers. Nothing here is a field of a PresentationCore or PresentationFramework
    /// type, so the class also loads where those assemblies are missing.
    /// </summary>
    public static class Tool
    {
        #region Sizes
        /// <summary>
        /// Device pixels per logical unit, the system DPI divided by 96. It is set once at start
        /// and is 1 until then.
        /// </summary>
        public static double DpiRatio { get; set; } = 1.0;

        /// <summary>
        /// Logical units to whole device pixels, rounded to the nearest pixel.
        /// </summary>
        public static int GetPhysicsSize(double logicSize)
        {
            return (int)Math.Round(logicSize * DpiRatio);
        }

        public static double GetPhysicsSizeDouble(double logicSize)
        {
            return logicSize * DpiRatio;
        }

        public static double GetLogicSize(int physicsSize)
        {
            return physicsSize / DpiRatio;
        }

        public static double GetLogicSizeDouble(double physicsSize)
        {
            return physicsSize / DpiRatio;
        }

        /// <summary>
        /// The logical size that falls on whole device pixels nearest to the given one.
        /// </summary>
        public static double GetNearestLogicSize(double logicSize)
        {
            return GetLogicSize(GetPhysicsSize(logicSize));
        }
        #endregion

        #region Maths
        /// <summary>
        /// Maps value linearly from [a0, a1] onto [b0, b1]. Nothing is clamped, so values outside
        /// the first range extrapolate, and reversed ranges flip the direction.
        /// </summary>
        public static double GetRangeValue(double a0, double a1, double value, double b0, double b1)
        {
            return b0 + (value - a0) * (b1 - b0) / (a1 - a0);
        }

        /// <summary>
        /// Product a·b of two row-major 3x3 matrices.
        /// </summary>
        public static double[] Matrix33Mul33(double[] a, double[] b)
        {
            double[] c = new double[9];
            for (int row = 0; row < 3; row++)
            {
                for (int column = 0; column < 3; column++)
                {
                    c[row * 3 + column] = a[row * 3] * b[column] + a[row * 3 + 1] * b[3 + column] + a[row * 3 + 2] * b[6 + column];
                }
            }
            return c;
        }

        public static double[] FloatMatrix2DoubleMatrix(float[] matrix)
        {
            return matrix.Select(v => (double)v).ToArray();
        }

        /// <summary>
        /// Row-major 3x3 Bradford adaptation in XYZ that takes the white of kelvin to the 6503 K
        /// white, both from ColorTemperature.ToXyz. A colour lit by kelvin becomes neutral, and
        /// 6503 gives the identity.
        /// </summary>
        public static double[] GetBradfordMatrix(double kelvin)
        {
            double[] bradford = {  0.8951,  0.2664, -0.1614,
                                  -0.7502,  1.7135,  0.0367,
                                   0.0389, -0.0685,  1.0296 };
            double[] bradfordInverse = {  0.9869929, -0.1470543, 0.1599627,
                                          0.4323053,  0.5183603, 0.0492912,
                                         -0.0085287,  0.0400428, 0.9684867 };
            Xyz source = new ColorTemperature(kelvin).ToXyz();
            Xyz target = new ColorTemperature(6503).ToXyz();
            double[] sourceCone = MulVector(bradford, source.XC, source.YC, source.ZC);
            double[] targetCone = MulVector(bradford, target.XC, target.YC, target.ZC);
            double[] gain = { targetCone[0] / sourceCone[0], 0, 0,
                              0, targetCone[1] / sourceCone[1], 0,
                              0, 0, targetCone[2] / sourceCone[2] };
            return Matrix33Mul33(bradfordInverse, Matrix33Mul33(gain, bradford));
        }

        static double[] MulVector(double[] m, double x, double y, double z)
        {
            return new[] { m[0] * x + m[1] * y + m[2] * z,
                           m[3] * x + m[4] * y + m[5] * z,
                           m[6] * x + m[7] * y + m[8] * z };
        }

        /// <summary>
        /// IPT chroma of the sample after the adaptation GetBradfordMatrix(kelvin) applies: it is
        /// smallest at the temperature that makes the sample neutral.
        /// </summary>
        public static double GetSaturationWithColorTemperature(double kelvin, Xyz sample)
        {
            double[] adapted = MulVector(GetBradfordMatrix(kelvin), sample.XC, sample.YC, sample.ZC);
            return new XyzD65(adapted[0], adapted[1], adapted[2]).ToIpt().Svalue;
        }

        /// <summary>
        /// The same values always give the same hash, so it can key a cache.
        /// </summary>
        public static int DoubleHash(double[] values)
        {
            unchecked
            {
                int hash = 17;
                foreach (double v in values)
                {
                    long bits = BitConverter.DoubleToInt64Bits(v);
                    hash = hash * 33 + ((int)bits ^ (int)(bits >> 32));
                }
                return hash;
            }
        }

        /// <summary>
        /// Resamples the bins to count values; each output takes the share of the input bins it
        /// covers, so the total stays the same.
        /// </summary>
        public static double[] ReduceArray(int[] bins, int count)
        {
            double[] result = new double[Math.Max(0, count)];
            double step = (double)bins.Length / result.Length;
            for (int i = 0; i < result.Length; i++)
            {
                double start = i * step;
                double end = start + step;
                for (int k = (int)start; k < bins.Length && k < end; k++)
                {
                    result[i] += bins[k] * (Math.Min(end, k + 1) - Math.Max(start, k));
                }
            }
            return result;
        }

        /// <summary>
        /// Moving average over radius values on each side. At the ends only the values that
        /// exist are averaged, so the ends do not sag.
        /// </summary>
        public static double[] SmoothDimFix(double[] values, int radius)
        {
            double[] result = new double[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                int first = Math.Max(0, i - radius);
                int last = Math.Min(values.Length - 1, i + radius);
                double sum = 0;
                for (int k = first; k <= last; k++)
                {
                    sum += values[k];
                }
                result[i] = sum / (last - first + 1);
            }
            return result;
        }

        /// <summary>
        /// Tone curve for positive contrast: entry i gives the new intensity of i / (Length - 1).
        /// It blends the straight line with the histogram-equalising curve of lumHis by contrast
        /// (0..1), so 1 equalises fully. The first bin maps to 0 and the last to 1.
        /// </summary>
        public static double[] GetContrastCurve(int[] lumHis, double contrast)
        {
            double[] curve = new double[lumHis.Length];
            double total = 0;
            foreach (int count in lumHis)
            {
                total += count;
            }
            double first = lumHis[0];
            double cumulative = 0;
            for (int i = 0; i < curve.Length; i++)
            {
                cumulative += lumHis[i];
                double linear = (double)i / (curve.Length - 1);
                double equalized = total > first ? (cumulative - first) / (total - first) : linear;
                curve[i] = linear + (equalized - linear) * contrast;
            }
            return curve;
        }

        /// <summary>
        /// The quarter turn nearest to the angle, in (-180, 180]: -90, 0, 90 or 180.
        /// </summary>
        public static double GetBaseAngle(double angle)
        {
            double quarter = Math.Round(angle / 90.0) * 90.0;
            quarter %= 360.0;
            if (quarter <= -180.0)
                quarter += 360.0;
            else if (quarter > 180.0)
                quarter -= 360.0;
            return quarter;
        }

        /// <summary>
        /// The program's fixed numbers, one table. 2: contrast's upper input. 3: divisor of pi in
        /// the exposure curve. 6: 8-bit full scale. 7: histogram height in average bins. 8: bytes
        /// per KB. 1: angle divisions of the chart search (2π/24 = 15° tolerance). 5: smallest
        /// chart square in pixels of bounding box.
        /// </summary>
        public static int GetSaftInt(int index)
        {
            switch (index)
            {
                case 1: return 24;
                case 2: return 100;
                case 3: return 2;
                case 5: return 100;
                case 6: return 255;
                case 7: return 4;
                case 8: return 1024;
                default: throw new ArgumentOutOfRangeException("index");
            }
        }

        /// <summary>
        /// 0: last entry of the sRGB-to-XYZ matrix. 1, 11: entries of the XYZ-to-LMS matrix.
        /// 4: clarity radius per pixel of the longer side. 5: largest sharpening radius per pixel
        /// of the longer side. 6: A4 short side in mm (long side 297). 7: share of the chart grid
        /// that found squares must fill. 8: largest distance between neighbouring chart squares
        /// in square sides, short of the diagonal. 9: brightest raw channel a chart patch may
        /// have (not clipped). 10: 16-bit full scale. 12: start of the hue bar (-45° of a turn
        /// from 0.5).
        /// </summary>
        public static double GetSaftFloat(int index)
        {
            switch (index)
            {
                case 0: return 0.9505;
                case 1: return 1.15;
                case 4: return 0.005;
                case 5: return 0.0005;
                case 6: return 210.0;
                case 7: return 0.75;
                case 8: return 1.4;
                case 9: return 0.95;
                case 10: return 65535.0;
                case 11: return 0.9184;
                case 12: return 0.375;
                default: throw new ArgumentOutOfRangeException("index");
            }
        }
        #endregion

        #region Files
        static readonly string[] RawExtensions = { ".3fr", ".arw", ".cr2", ".crw", ".dcr", ".dng", ".erf", ".iiq", ".kdc", ".mef", ".mos", ".mrw", ".nef", ".nrw", ".orf", ".pef", ".raf", ".raw", ".rw2", ".rwl", ".sr2", ".srf", ".srw", ".x3f" };

        /// <summary>
        /// By extension, from a bare name or a full path, in any letter case.
        /// </summary>
        public static PhotoFileType GetTypeByFileName(string fileName)
        {
            string extension = Path.GetExtension(fileName).ToLowerInvariant();
            switch (extension)
            {
                case ".jpg":
                case ".jpeg":
                case ".jpe":
                    return PhotoFileType.Jpg;
                case ".tif":
                case ".tiff":
                    return PhotoFileType.Tif;
                default:
                    return RawExtensions.Contains(extension) ? PhotoFileType.Raw : PhotoFileType.None;
            }
        }

        /// <summary>
        /// Raw for raw files. Otherwise Adobe RGB or ProPhoto RGB from the embedded profile's name
        /// or the EXIF interoperability index, else sRGB (grey files too: Gray8 names cache data).
        /// </summary>
        public static ColorSpace GetColorSpace(string fullName)
        {
            if (GetTypeByFileName(fullName) == PhotoFileType.Raw)
            {
                return ColorSpace.Raw;
            }
            using (FileStream stream = new FileStream(fullName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                BitmapFrame frame = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.None);
                if (frame.ColorContexts != null)
                {
                    foreach (ColorContext context in frame.ColorContexts)
                    {
                        byte[] profile;
                        using (Stream profileStream = context.OpenProfileStream())
                        using (MemoryStream memory = new MemoryStream())
                        {
                            profileStream.CopyTo(memory);
                            profile = memory.ToArray();
                        }
                        // v2 profiles name themselves in ASCII, v4 profiles in UTF-16.
                        string text = Encoding.ASCII.GetString(profile) + Encoding.BigEndianUnicode.GetString(profile);
                        if (text.Contains("Adobe RGB"))
                            return ColorSpace.AdobeRgb;
                        if (text.Contains("ProPhoto") || text.Contains("ROMM"))
                            return ColorSpace.ProRgb;
                    }
                }
                BitmapMetadata meta = frame.Metadata as BitmapMetadata;
                if (meta != null && new CameraInfo().SetValue(meta) == ColorSpace.AdobeRgb)
                {
                    return ColorSpace.AdobeRgb;
                }
            }
            return ColorSpace.Srgb;
        }

        /// <summary>
        /// Reads the next ASCII decimal of a PPM header, skipping whitespace before it, and
        /// consumes the one character that ends it.
        /// </summary>
        public static int ReadPpmNumber(Stream stream)
        {
            int value = 0;
            int c = stream.ReadByte();
            while (c == ' ' || c == '\t' || c == '\r' || c == '\n')
            {
                c = stream.ReadByte();
            }
            while (c >= '0' && c <= '9')
            {
                value = value * 10 + (c - '0');
                c = stream.ReadByte();
            }
            return value;
        }

        public static object ReadObject(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return new BinaryFormatter().Deserialize(stream);
            }
        }

        public static void WriteObject(string path, object value)
        {
            using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                new BinaryFormatter().Serialize(stream, value);
            }
        }

        /// <summary>
        /// Saves the photo's history beside it. A null photo writes nothing, and in a folder that
        /// cannot be written (a CD, a read-only share) the history stays in memory, as
        /// Photo.ReadConfigFile reads nothing there.
        /// </summary>
        public static void WriteConfigFile(Photo photo)
        {
            if (photo != null)
            {
                try
                {
                    WriteObject(photo.Info.ConfigName, photo.ConfigInfo);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>
        /// The longest side scaled to size, decoded at once and frozen, so the source stream may
        /// be closed afterwards.
        /// </summary>
        public static BitmapSource ResizeBitmapSource(BitmapSource source, int size)
        {
            double scale = (double)size / Math.Max(source.PixelWidth, source.PixelHeight);
            WriteableBitmap result = new WriteableBitmap(new TransformedBitmap(source, new ScaleTransform(scale, scale)));
            result.Freeze();
            return result;
        }

        /// <summary>
        /// Keeps at most Setup.MaxCacheDirectoryNumber hex-named folders under Macro.CachePath,
        /// deleting the least recently written first, but never the main window's current one.
        /// </summary>
        public static void CheckCacheNumber()
        {
            MainWindow win = Application.Current.MainWindow as MainWindow;
            string current = win == null ? null : win.CachePathName;
            var directories = new DirectoryInfo(Macro.CachePath).GetDirectories()
                .Where(dir => int.TryParse(dir.Name, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _))
                .OrderBy(dir => dir.LastWriteTimeUtc).ToList();
            int excess = directories.Count - Macro.Single.MaxCacheDirectoryNumber;
            foreach (DirectoryInfo dir in directories)
            {
                if (excess <= 0)
                    break;
                if ((dir.FullName + "\\").Equals(current))
                    continue;
                // A folder that cannot be deleted is left, as ClearCacheClick does.
                try
                {
                    dir.Delete(true);
                    excess--;
                }
                catch { }
            }
        }
        #endregion

        #region UI and log
        /// <summary>
        /// The string resource of that key, or null when there is none.
        /// </summary>
        public static string GetStr(string key)
        {
            return Application.Current.TryFindResource(key) as string;
        }

        /// <summary>
        /// Shows the text in a MessageWindow owned by the main window, on the UI thread, since
        /// worker threads report errors here too.
        /// </summary>
        public static void ShowMessage(string text)
        {
            Application.Current.Dispatcher.Invoke((Action)(() =>
                new MessageWindow(Application.Current.MainWindow) { Message = text }.ShowDialog()));
        }

        public static void FastDoubleAnimation(UIElement element, DependencyProperty property, double to, int milliseconds)
        {
            element.BeginAnimation(property, new DoubleAnimation(to, new Duration(TimeSpan.FromMilliseconds(milliseconds))));
        }

        /// <summary>
        /// Held while the image caches are cleared after an OutOfMemoryException.
        /// </summary>
        public static readonly object MemoryLocker = new object();

        /// <summary>
        /// Event lines, oldest first, for the event window.
        /// </summary>
        public static readonly ConcurrentQueue<string> EventQueue = new ConcurrentQueue<string>();

        public static void WriteEvent(string message, Exception exception)
        {
            EventQueue.Enqueue(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + message + " " + exception);
        }

        public static string VersionMajor
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.Major.ToString(CultureInfo.InvariantCulture); }
        }

        public static string VersionMinor
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.Minor.ToString(CultureInfo.InvariantCulture); }
        }
        #endregion
    }
}

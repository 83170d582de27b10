/*
 * Holds one image file's identity, its shooting data read from EXIF and XMP, and per-file
 * processing values, and turns them into display strings, cache file names and a sort order.
 * SetValue fills Make, Model, Original, Iso, Aper and Shut from a WPF BitmapMetadata. It tries
 * several query paths for each field, reads RGB values from the comment, and returns the color
 * space it finds. FileHashCode combines path, size and write time, and the thumbnail, preview and
 * target names all derive from it. Changing any of those three values therefore changes every
 * cache name.
 */
namespace Zalvovex.Core {
    using System;
    using System.Text.RegularExpressions;
    using System.Windows.Media.Imaging;
    using System.Globalization;
    
    /// <summary>
    /// Binary serialization stores every field except the three marked NonSerialized. After a round
    /// trip, IsCache is false and both thumbnails are null.
    /// </summary>
    [Serializable]
    public class CameraInfo {
        [NonSerialized]
        private bool _IsCache = false;
        
        public string FullName {
            get;
            set;
        }
        
        public long Length {
            get;
            set;
        }
        
        public DateTimeOffset LastWriteTimeUtc {
            get;
            set;
        }
        
        public int Width {
            get;
            set;
        }
        
        public int Height {
            get;
            set;
        }
        
        public string Make {
            get;
            set;
        }
        
        public string Model {
            get;
            set;
        }
        
        public Nullable<DateTimeOffset> Original {
            get;
            set;
        }
        
        public Nullable<int> Iso {
            get;
            set;
        }
        
        public Nullable<double> Aperture {
            get;
            set;
        }
        
        /// <summary>
        /// Aper and Shut hold the exact fractions that SetValue reads. ApertureString,
        /// ShutterString, ShutterLessOne and EVString all read these rather than the double
        /// Aperture and Shutter properties.
        /// </summary>
        public Nullable<Rational> Aper {
            get;
            set;
        }
        
        public Nullable<double> Shutter {
            get;
            set;
        }
        
        public Nullable<Rational> Shut {
            get;
            set;
        }
        
        public Nullable<double> ColorTemperature {
            get;
            set;
        }
        
        public int Flip {
            get;
            set;
        }
        
        public bool IsFill {
            get;
            set;
        }
        
        public ColorSpace Profiles {
            get;
            set;
        }
        
        public bool IsCache {
            get {
                return this._IsCache;
            }
            set {
                this._IsCache = value;
            }
        }
        
        public double AtmosphereRed {
            get;
            set;
        }
        
        public double AtmosphereGreen {
            get;
            set;
        }
        
        public double AtmosphereBlue {
            get;
            set;
        }
        
        public int AutoBlack {
            get;
            set;
        }
        
        public double AutoExposure {
            get;
            set;
        }
        
        public int AutoBrightness {
            get;
            set;
        }
        
        public int AutoTemperature {
            get;
            set;
        }
        
        public double TargetExposureScale {
            get;
            set;
        }
        
        /// <summary>
        /// Reached only through SetCamMul and GetCamMul, which store and return the same array
        /// reference. Callers that change the array change this object's data, and a Clone shares
        /// it too.
        /// </summary>
        private float[] CamMul;
        
        public void SetCamMul(float[] val) {
            this.CamMul = val;
        }
        
        public float[] GetCamMul() {
            return this.CamMul;
        }
        
        [NonSerialized]
        private System.Windows.Media.Imaging.BitmapSource _Thumbnail = null;
        
        public System.Windows.Media.Imaging.BitmapSource Thumbnail {
            get {
                return this._Thumbnail;
            }
            set {
                this._Thumbnail = value;
            }
        }
        
        [System.NonSerialized()]
        private System.Windows.Media.Imaging.BitmapSource _TargetThumbnail = null;
        
        public System.Windows.Media.Imaging.BitmapSource TargetThumbnail {
            get {
                return this._TargetThumbnail;
            }
            set {
                this._TargetThumbnail = value;
            }
        }
        
        /// <summary>
        /// Folds path, size and write time with a multiply-by-33 step. Overflow wraps in the
        /// default unchecked context. Two files differ in hash whenever any of the three values
        /// differs, except for rare collisions.
        /// </summary>
        public int FileHashCode {
            get {
                int hash = FullName.GetHashCode();
                hash = (hash * 33) + Length.GetHashCode();
                hash = (hash * 33) + LastWriteTimeUtc.GetHashCode();
                return hash;
            }
        }
        
        /// <summary>
        /// The hex form of FileHashCode plus an extension. ThumbnailName and PreviewName use the
        /// same hex, so the cache files for one image differ only by ".tcb", ".jpg" or ".jpeg". A
        /// negative hash prints as the eight hex digits of its two's-complement form.
        /// </summary>
        public string TargetThumbnailName {
            get {
                return string.Format(CultureInfo.InvariantCulture, "{0:X}.tcb", FileHashCode);
            }
        }
        
        public string ThumbnailName {
            get {
                return string.Format(CultureInfo.InvariantCulture, "{0:X}.jpg", FileHashCode);
            }
        }
        
        public string PreviewName {
            get {
                return string.Format(CultureInfo.InvariantCulture, "{0:X}.jpeg", FileHashCode);
            }
        }
        
        /// <summary>
        /// Unlike the cache names, this is a sidecar path built from the full image path, so it
        /// lives beside the image and changes when the file is moved.
        /// </summary>
        public string ConfigName {
            get {
                return FullName + ".pcf";
            }
        }
        
        public string IsoString {
            get {
                if (Iso.HasValue) {
                    return Iso.Value.ToString(CultureInfo.InvariantCulture);
                } else {
                    return null;
                }
            }
        }
        
        public string ApertureString {
            get {
                if (Aper.HasValue) {
                    // "##.0" gives one decimal place and drops a leading zero. For example, 28/10
                    // prints "2.8" and 1/2 prints ".5".
                    return string.Format(CultureInfo.InvariantCulture, "{0:##.0}", Aper.Value.ToDouble());
                } else {
                    return null;
                }
            }
        }
        
        /// <summary>
        /// True only for exposures shorter than one second. A missing Shut counts as not shorter.
        /// </summary>
        public bool ShutterLessOne {
            get {
                if (Shut.HasValue) {
                    return Shut.Value.ToDouble() < 1;
                }
                else {
                    return false;
                }
            }
        }
        
        /// <summary>
        /// Under one second the reciprocal is shown, so 1/250 gives "250" and 1/3 gives "3". From
        /// one second up the rounded seconds are shown, so 25/10 gives "3" under Math.Round's
        /// default to-even rounding. The same string can therefore mean a fraction or whole
        /// seconds, depending on ShutterLessOne.
        /// </summary>
        public string ShutterString {
            get {
                if (Shut.HasValue)
                {
                    double value;
                    if (Shut.Value.ToDouble() < 1) {
                        value = 1 / Shut.Value.ToDouble();
                        return ((int)Math.Round(value)).ToString(CultureInfo.InvariantCulture);
                    }
                    else {
                        return ((int)Math.Round(Shut.Value.ToDouble())).ToString(CultureInfo.InvariantCulture);
                    }
                }
                else {
                    return null;
                }
            }
        }
        
        /// <summary>
        /// Uses the current culture's default format and keeps the offset. OriginalDate and
        /// OriginalTime give the short date and short time parts in that culture.
        /// </summary>
        public string OriginalString {
            get {
                if (Original.HasValue) {
                    return Original.Value.ToString();
                }
                else {
                    return null;
                }
            }
        }
        
        public string OriginalDate {
            get {
                if (Original.HasValue) {
                    return Original.Value.ToString("d", CultureInfo.CurrentCulture);
                }
                else {
                    return null;
                }
            }
        }
        
        public string OriginalTime {
            get {
                if (Original.HasValue) {
                    return Original.Value.ToString("t", CultureInfo.CurrentCulture);
                }
                else {
                    return null;
                }
            }
        }
        
        /// <summary>
        /// Writes the EXIF "yyyy:MM:dd HH:mm:ss" layout with invariant culture, which the date
        /// regex in SetValue can parse back.
        /// </summary>
        public string OriginalExifString {
            get {
                if (Original.HasValue) {
                    return Original.Value.ToString("yyyy':'MM':'dd HH':'mm':'ss", CultureInfo.InvariantCulture);
                }
                else {
                    return null;
                }
            }
        }
        
        /// <summary>
        /// Computes log2(N²/t) + log2(ISO/100) and truncates toward zero. For example, f/8 at 1/125
        /// and ISO 100 gives log2(8000) ≈ 12.97 + 0, so "12". Any missing value gives null.
        /// </summary>
        public string EVString {
            get {
                if (!Iso.HasValue) { return null; }
                if (!Aper.HasValue) { return null; }
                if (!Shut.HasValue) { return null; }
                double v1 = Math.Log((Aper.Value.ToDouble() * Aper.Value.ToDouble()) / Shut.Value.ToDouble(), 2);
                double v2 = v1 + Math.Log(Iso.Value / 100.0, 2);
                return ((int)(v2)).ToString(CultureInfo.InvariantCulture);
            }
        }
        
        /// <summary>
        /// Each field has its own list of paths: the JPEG app1 EXIF tag, the TIFF-style EXIF tag,
        /// then XMP. For Make, Model, ISO, aperture, shutter and color space, the first path that
        /// yields a usable value wins. For the date, every path is checked. Fields that no path
        /// fills keep their earlier values.
        /// </summary>
        public ColorSpace SetValue(BitmapMetadata meta) {
            string[] makeQueries = {
                "/app1/ifd/exif:{uint=271}",
                "/ifd/exif:{uint=271}",
                "/xmp/tiff:Make",
                "/ifd/xmp/tiff:Make",
            };

            foreach (string query in makeQueries) {
                object val = QueryMetadata(query, meta);
                String sval = val as String;
                if (sval != null) {
                    Make = sval;
                    break;
                }
                // Some containers return this value as a string array, and only its first element
                // is kept.
                String[] arrayVal = val as String[];
                if (arrayVal != null) {
                    Make = arrayVal[0];
                    break;
                }
            }

            string[] modelQueries = {
                "/app1/ifd/exif:{uint=272}",
                "/ifd/exif:{uint=272}",
                "/xmp/tiff:Model",
                "/ifd/xmp/tiff:Model",
            };

            foreach (string query in modelQueries) {
                object val = QueryMetadata(query, meta);
                String sval = val as String;
                if (sval != null) {
                    Model = sval;
                    break;
                }
                String[] arrayVal = val as String[];
                if (arrayVal != null) {
                    Model = arrayVal[0];
                    break;
                }
            }

            string[] originalQueries = {
                "/app1/ifd/exif/subifd:{uint=36867}",
                "/ifd/exif/subifd:{uint=36867}",
                "/xmp/exif:DateTimeOriginal",
                "/ifd/xmp/exif:DateTimeOriginal",
            };
            // Unlike the other lists, this loop does not stop at a hit. It tries every path, and a
            // parse or range failure just skips that path.
            foreach (string query in originalQueries) {
                try {
                    object val = QueryMetadata(query, meta);
                    String sval = val as String;
                    if (sval != null) {
                        // Accepts any six digit runs split by non-digits, in year, month, day,
                        // hour, minute, second order. The EXIF "yyyy:MM:dd HH:mm:ss" form and
                        // ISO-like "yyyy-MM-ddTHH:mm:ss" strings both match, and any trailing zone
                        // text is ignored.
                        Regex reg = new Regex(@"(\d+)(\D+)(\d+)(\D+)(\d+)(\D+)(\d+)(\D+)(\d+)(\D+)(\d+)");
                        Match m = reg.Match(sval);
                        if (m.Success) {
                            // The DateTime has unspecified kind, so DateTimeOffset gives it the
                            // local machine's offset.
                            DateTimeOffset offset = new DateTimeOffset(new DateTime(
                                int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture),
                                int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture),
                                int.Parse(m.Groups[5].Value, CultureInfo.InvariantCulture),
                                int.Parse(m.Groups[7].Value, CultureInfo.InvariantCulture),
                                int.Parse(m.Groups[9].Value, CultureInfo.InvariantCulture),
                                int.Parse(m.Groups[11].Value, CultureInfo.InvariantCulture)));
                            // When paths disagree, the latest date wins, and it also wins over a
                            // value already held before this call.
                            if (!Original.HasValue || offset > Original.Value) {
                                Original = offset;
                            }
                        }
                    }
                }
                catch (Exception) {
                }
            }

            string[] isoQueries = {
                "/app1/ifd/exif/subifd:{uint=34855}",
                "/ifd/exif/subifd:{uint=34855}",
                "/xmp/exif:ISOSpeedRatings/{ulong=0}",
                "/ifd/xmp/exif:ISOSpeedRatings/{ulong=0}",
            };
            // The EXIF tag is read as a ushort, while XMP gives a string that is parsed as a
            // ushort. A value that does not fit or does not parse throws, and the next path is
            // tried.
            foreach (string query in isoQueries) {
                try {
                    object val = QueryMetadata(query, meta);
                    if (val is ushort) {
                        Iso = (ushort)val;
                        break;
                    }
                    String sval = val as String;
                    if (sval != null) {
                        Iso = ushort.Parse(sval, CultureInfo.InvariantCulture);
                        break;
                    }
                }
                catch (Exception) {
                }
            }

            string[] apertureQueries = {
                "/app1/ifd/exif/subifd:{uint=33437}",   // FNumber
                "/ifd/exif/subifd:{uint=33437}",
                "/xmp/exif:FNumber",
                "/ifd/xmp/exif:FNumber",
                "/app1/ifd/exif/subifd:{uint=37378}",   // ApertureValue
                "/ifd/exif/subifd:{uint=37378}",
                "/xmp/exif:ApertureValue",
                "/ifd/xmp/exif:ApertureValue",
            };
            // The FNumber paths come before the ApertureValue paths, so ApertureValue is used only
            // when no FNumber is found. A packed ulong goes through Rational(ulong) and a "n/d"
            // string through Rational(string). A zero denominator or bad format throws and moves
            // on to the next path.
            foreach (string query in apertureQueries) {
                try {
                    object val = QueryMetadata(query, meta);
                    if (val is ulong) {
                        Aper = new Rational((ulong)val);
                        break;
                    }
                    String sval = val as String;
                    if (sval != null) {
                        Aper = new Rational(sval);
                        break;
                    }
                }
                catch (Exception) {
                }
            }

            string[] exposureQueries = {
                "/app1/ifd/exif/subifd:{uint=33434}",   // ExposureTime
                "/ifd/exif/subifd:{uint=33434}",
                "/xmp/exif:ExposureTime",
                "/ifd/xmp/exif:ExposureTime",
            };

            // Read the same way as aperture, with the packed ulong or "n/d" string becoming Shut.
            foreach (string query in exposureQueries) {
                try {
                    object val = QueryMetadata(query, meta);
                    if (val is ulong) {
                        Shut = new Rational((ulong)val);
                        break;
                    }
                    String sval = val as String;
                    if (sval != null) {
                        Shut = new Rational(sval);
                        break;
                    }
                }
                catch (Exception) {
                }
            }

            string[] profileQueries = {
                "/app1/ifd/exif/subifd:{ushort=40965}/subifd:{ushort=1}",
                "/ifd/exif/subifd:{ushort=40965}/subifd:{ushort=1}",
            };

            // Stays UnknownRgb unless the interoperability string is exactly "R98", which maps to
            // Srgb, or "R03", which maps to AdobeRgb. Any other string lets the next path be
            // tried.
            var colorSpace = ColorSpace.UnknownRgb;
            foreach (string query in profileQueries) {
                object val = QueryMetadata(query, meta);
                String sval = val as String;
                if (sval != null) {
                    if (sval.Equals("R98")) {
                        colorSpace = ColorSpace.Srgb;
                        break;
                    }
                    else if (sval.Equals("R03")) {
                        colorSpace = ColorSpace.AdobeRgb;
                        break;
                    }
                }
            }

            // Looks for "R=…,G=…,B=…" anywhere in the comment, with optional sign and decimals.
            // For example, "R=1.5,G=-2,B=0" sets 1.5, -2 and 0. Without a match, the three
            // Atmosphere values are left unchanged.
            if (meta.Comment != null) {
                Regex reg = new Regex(@"R=(-?\d+\.?\d*),G=(-?\d+\.?\d*),B=(-?\d+\.?\d*)");
                Match m = reg.Match(meta.Comment);
                if (m.Success) {
                    string r = m.Groups[1].Value;
                    string g = m.Groups[2].Value;
                    string b = m.Groups[3].Value;
                    AtmosphereRed = double.Parse(r, CultureInfo.InvariantCulture);
                    AtmosphereGreen = double.Parse(g, CultureInfo.InvariantCulture);
                    AtmosphereBlue = double.Parse(b, CultureInfo.InvariantCulture);
                }
            }

            // The color space is returned, not stored in Profiles, so the caller decides where it
            // goes.
            return colorSpace;
        }
        
        /// <summary>
        /// Checks ContainsQuery first so that an absent path returns null. Every caller treats null
        /// as "try the next path".
        /// </summary>
        private static object QueryMetadata(string query, BitmapMetadata meta) {
            if (meta.ContainsQuery(query)) {
                return meta.GetQuery(query);
            }
            else {
                return null;
            }
        }
        
        /// <summary>
        /// Packs a value as an EXIF rational: denominator in the high 32 bits and numerator in the
        /// low 32 bits. The denominator is the largest integer with value × denominator still
        /// within 32 bits, and the numerator is that product truncated. This layout matches
        /// Rational.ToUInt64 and Rational(ulong).
        /// </summary>
        public static ulong GetExifUInt64(double value) {
            ulong ul = (ulong)(((Int64)(UInt32.MaxValue)) / value);
            ulong low = (((ulong)(ul * value)) & 0xffffffff);
            ulong high = (ul << 32);
            return (low | high);
        }
        
        /// <summary>
        /// Same layout with the numerator and denominator given directly: av goes in the low half
        /// and bv in the high half.
        /// </summary>
        public static ulong GetExifUInt64(int av, int bv) {
            ulong low = (((ulong)av) & 0xffffffff);
            ulong high = (((ulong)bv) << 32);
            return (low | high);
        }
        
        /// <summary>
        /// Orders by Model in current-culture order, placing a null Model after any non-null one.
        /// When the models are equal, it orders by Original ascending, with a missing date after a
        /// present one. It returns 0 only when both keys match or are both missing.
        /// </summary>
        public int CompareInfo(CameraInfo info) {
            if (Model == null) {
                if (info.Model == null) {
                    return 0;
                }
                else {
                    return 1;
                }
            }
            else {
                if (info.Model == null) {
                    return -1;
                }
                else {
                    int result = string.Compare(Model, info.Model, StringComparison.CurrentCulture);
                    if (result == 0) {
                        if (Original.HasValue) {
                            if (info.Original.HasValue) {
                                return Original.Value.CompareTo(info.Original.Value);
                            }
                            else {
                                return -1;
                            }
                        }
                        else if (info.Original.HasValue) {
                            return 1;
                        }
                        else {
                            return 0;
                        }
                    }
                    else {
                        return result;
                    }
                }
            }
        }
        
        /// <summary>
        /// MemberwiseClone is shallow, so the clone shares the CamMul array and thumbnail bitmaps
        /// with this object. Value fields and strings need no deep copy.
        /// </summary>
        public CameraInfo Clone() {
            return (CameraInfo)this.MemberwiseClone();
        }
    }
}

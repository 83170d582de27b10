/*
 * Holds an EXIF-style fraction as an int numerator and denominator, and converts between it and
 * the packed 64-bit EXIF form, "n/d" strings, and float camera settings. Equality and hashing
 * compare the two parts directly, so 1/2 and 2/4 are not equal. Every constructor chains to this()
 * so the struct starts zeroed before its auto-properties are set.
 */
namespace Zalvovex.Core {
    using System;
    using System.Text.RegularExpressions;
    using System.Globalization;
    
    
    [Serializable]
    public struct Rational {
        
        public int Numerator {
            get;
            set;
        }
        
        public int Denominator {
            get;
            set;
        }
        
        public Rational(ulong exifValue) : 
                this() {
            this.Numerator = ((int)((exifValue & 0xffffffff)));
            this.Denominator = ((int)((exifValue & 0xffffffff00000000) >> 32));
            if ((this.Denominator == 0)) {
                throw new DivideByZeroException("Rational denominator is zero.");
            }
        }
        
        public Rational(string exifStr) : 
                this() {
            // Takes the first "digits/digits" found anywhere in the string, without a sign.
            // "1/250" gives 1/250, and text with no slash pair throws FormatException.
            Regex reg = new Regex(@"(\d+)/(\d+)");
            Match m = reg.Match(exifStr);
            if (m.Success) {
                string num = m.Groups[1].Value;
                string den = m.Groups[2].Value;
                this.Numerator = int.Parse(num, CultureInfo.InvariantCulture);
                this.Denominator = int.Parse(den, CultureInfo.InvariantCulture);
            }
            else {
                throw new FormatException("Parse Rational format error: " + exifStr);
            }
            if ((this.Denominator == 0)) {
                throw new DivideByZeroException("Rational denominator is zero.");
            }
        }
        
        /// <summary>
        /// Focal length and aperture keep tenths, so 4.0 becomes 40/10. A shutter of one second or
        /// more does the same, while a shorter one becomes 1 over the rounded reciprocal, so 0.004
        /// gives 1/250.
        /// </summary>
        public Rational(float value, RationalKind kind) : 
                this() {
            switch (kind) {
                case RationalKind.FocalLength:
                    this.Numerator = ((int)((value * 10)));
                    this.Denominator = 10;
                    break;
                case RationalKind.Aperture:
                    this.Numerator = ((int)((value * 10)));
                    this.Denominator = 10;
                    break;
                case RationalKind.Shutter:
                    if ((value >= 1)) {
                        this.Numerator = ((int)((value * 10)));
                        this.Denominator = 10;
                    }
                    else {
                        this.Numerator = 1;
                        this.Denominator = ((int)(Math.Round((1 / value))));
                    }
                    break;
                default:
                    throw new ArgumentException("Rational argument error.");
            }
        }
        
        public ulong ToUInt64() {
            ulong low = (((ulong)this.Numerator) & 0xffffffff);
            ulong high = (((ulong)this.Denominator) << 32);
            return (low | high);
        }
        
        /// <summary>
        /// Turns the fraction into a double, so 1/250 gives 0.004. The constructors reject a zero
        /// denominator, but default(Rational) has one.
        /// </summary>
        public double ToDouble() {
            return (((double)(this.Numerator)) / ((double)(this.Denominator)));
        }
        
        public override string ToString() {
            return (this.Numerator + ("/" + this.Denominator));
        }
        
        public override int GetHashCode() {
            int hash = this.Numerator.GetHashCode();
            hash = ((hash * 33) 
                        + this.Denominator.GetHashCode());
            return hash;
        }
        
        /// <summary>
        /// Compares the parts as stored, not reduced fractions. The == and != operators below use
        /// this method.
        /// </summary>
        public override bool Equals(object obj) {
            if ((obj is Rational)) {
                Rational r = ((Rational)(obj));
                return ((r.Numerator == this.Numerator) 
                            && (r.Denominator == this.Denominator));
            }
            return false;
        }
        
        public static bool operator ==(Rational self, Rational obj) {
            return self.Equals(obj);
        }
        
        public static bool operator !=(Rational self, Rational obj) {
            return !self.Equals(obj);
        }
    }
}

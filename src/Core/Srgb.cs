using System;
using System.Linq;
using System.Windows.Media;

namespace Zalvovex.Core
{
    /// <summary>
    /// sRGB色空間
    /// </summary>
    public struct Srgb
    {
        /// <summary>
        /// R色成分を取得、設定します。
        /// 値は0から1です。
        /// </summary>
        public double RC { get; set; }
        /// <summary>
        /// G色成分を取得、設定します。
        /// 値は0から1です。
        /// </summary>
        public double GC { get; set; }
        /// <summary>
        /// B色成分を取得、設定します。
        /// 値は0から1です。
        /// </summary>
        public double BC { get; set; }

        /// <summary>
        /// 指定したR、G、B値から sRGB色空間を初期化します。
        /// </summary>
        /// <param name="rv">R色値</param>
        /// <param name="gv">G色値</param>
        /// <param name="bv">B色値</param>
        public Srgb(double rv, double gv, double bv)
            : this()
        {
            // プロパティを初期化する
            this.RC = rv;
            // No range check here; IsValid reports whether all three components lie within 0..1.
            this.GC = gv;
            this.BC = bv;
        }
        /// <summary>
        /// 8bit R成分を取得します。
        /// </summary>
        public byte R8 { get { return (byte)Math.Max(0, Math.Min(255, Math.Round(RC * 255))); } }
        /// <summary>
        /// 8bit G成分を取得します。
        /// </summary>
        public byte G8 { get { return (byte)Math.Max(0, Math.Min(255, Math.Round(GC * 255))); } }
        /// <summary>
        /// 8bit B成分を取得します。
        /// </summary>
        public byte B8 { get { return (byte)Math.Max(0, Math.Min(255, Math.Round(BC * 255))); } }

        /// <summary>
        /// WPF の Color を取得します。
        /// </summary>
        public Color Color { get { return Color.FromRgb(R8, G8, B8); } }

        /// <summary>
        /// 値の範囲が正しいことを示す Boolean 値を取得します。
        /// </summary>
        public bool IsValid { get { return 0<=RC&&RC<=1 && 0<=GC&&GC<=1 && 0<=BC&&BC<=1; } }

        /// <summary>
        /// この sRGB の色成分の数値を表す文字列を返します。
        /// </summary>
        /// <returns>この sRGB の色成分の数値を表す文字列。</returns>
        public override string ToString()
        {
            return String.Format(System.Globalization.CultureInfo.InvariantCulture,
                "sRGB({0:F3}, {1:F3}, {2:F3})", RC, GC, BC);
        }

        /// <summary>
        /// この sRGB の8bit色成分を16進数で表す文字列を返します。
        /// </summary>
        /// <returns>この sRGB の8bit色成分を16進数で表す文字列。</returns>
        public string ToStringByte()
        {
            // X prints uppercase hex without zero padding, so 10 shows as "A", not "0A".
            return String.Format(System.Globalization.CultureInfo.InvariantCulture,
                "sRGB({0:X}, {1:X}, {2:X})", R8, G8, B8);
        }

        /// <summary>
        /// この Object のハッシュコードを返します。
        /// </summary>
        public override int GetHashCode()
        {
            // Combines all three components so that colors equal by Equals share a hash code.
            return ((RC.GetHashCode() * 33) + GC.GetHashCode()) * 33 + BC.GetHashCode();
        }

        /// <summary>
        /// この Object と指定した Object が等しいかどうかを判断します。
        /// </summary>
        /// <param name="obj">現在の sRGB オブジェクトと比較する Object。</param>
        /// <returns>指定した Object と現在の sRGB の色が等しい場合は true。それ以外の場合は false。</returns>
        public override bool Equals(object obj)
        {
            if(obj is Srgb){
                var bc = (Srgb)obj;
                // Exact double comparison; two colors that differ only by rounding are unequal.
                return bc.RC == RC && bc.GC == GC && bc.BC == BC;
            }
            return false;
        }

        /// <summary>
        /// 二つの sRGB の色が等しいかどうかを判断します。
        /// </summary>
        /// <param name="ac">比較する一方の sRGB。</param>
        /// <param name="bc">比較する他方の sRGB。</param>
        /// <returns>RGB オブジェクトが同じ場合は true。それ以外の場合は false。</returns>
        public static bool operator ==(Srgb ac, Srgb bc)
        {
            // Both operators delegate to Equals, so they keep its exact comparison.
            return ac.Equals(bc);
        }

        /// <summary>
        /// 二つの sRGB の色が異なるかどうかを判断します。
        /// </summary>
        /// <param name="ac">比較する一方の sRGB。</param>
        /// <param name="bc">比較する他方の sRGB。</param>
        /// <returns>いずれかの RGB オブジェクトの色成分が異なる場合は true。それ以外の場合は false。</returns>
        public static bool operator !=(Srgb ac, Srgb bc)
        {
            return !ac.Equals(bc);
        }
    }
}

using System;
using System.Linq;
using System.Windows.Media;

namespace Zalvovex.Core
{
    /// <summary>
    /// アドべRGB色空間
    /// </summary>
    public struct AdobeRgb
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
        /// 指定したR、G、B値から アドべRGB色空間を初期化します。
        /// </summary>
        /// <param name="rv">R色値</param>
        /// <param name="gv">G色値</param>
        /// <param name="bv">B色値</param>
        public AdobeRgb(double rv, double gv, double bv)
            : this()
        {
            // プロパティを初期化する
            this.RC = rv;
            // Stored unchecked; this type has no IsValid, so callers must range-check components
            // themselves.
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
        /// この アドべRGB の色成分の数値を表す文字列を返します。
        /// </summary>
        /// <returns>この アドべRGB の色成分の数値を表す文字列。</returns>
        public override string ToString()
        {
            // Invariant culture fixes "." as the decimal separator; three decimals for display
            // only.
            return String.Format(System.Globalization.CultureInfo.InvariantCulture,
                "adobeRGB({0:F3}, {1:F3}, {2:F3})", RC, GC, BC);
        }

        /// <summary>
        /// この Object のハッシュコードを返します。
        /// </summary>
        public override int GetHashCode()
        {
            // Hash covers all three components, consistent with the exact Equals.
            return ((RC.GetHashCode() * 33) + GC.GetHashCode()) * 33 + BC.GetHashCode();
        }

        /// <summary>
        /// この Object と指定した Object が等しいかどうかを判断します。
        /// </summary>
        /// <param name="obj">現在の アドべRGB オブジェクトと比較する Object。</param>
        /// <returns>指定した Object と現在の アドべRGB の色が等しい場合は true。それ以外の場合は false。</returns>
        public override bool Equals(object obj)
        {
            if(obj is AdobeRgb){
                var bc = (AdobeRgb)obj;
                // Exact equality on doubles, no tolerance.
                return bc.RC == RC && bc.GC == GC && bc.BC == BC;
            }
            return false;
        }

        /// <summary>
        /// 二つの アドべRGB の色が等しいかどうかを判断します。
        /// </summary>
        /// <param name="ac">比較する一方の アドべRGB。</param>
        /// <param name="bc">比較する他方の アドべRGB。</param>
        /// <returns>RGB オブジェクトが同じ場合は true。それ以外の場合は false。</returns>
        public static bool operator ==(AdobeRgb ac, AdobeRgb bc)
        {
            // Both operators delegate to Equals and keep its exact comparison.
            return ac.Equals(bc);
        }

        /// <summary>
        /// 二つの アドべRGB の色が異なるかどうかを判断します。
        /// </summary>
        /// <param name="ac">比較する一方の アドべRGB。</param>
        /// <param name="bc">比較する他方の アドべRGB。</param>
        /// <returns>いずれかの RGB オブジェクトの色成分が異なる場合は true。それ以外の場合は false。</returns>
        public static bool operator !=(AdobeRgb ac, AdobeRgb bc)
        {
            return !ac.Equals(bc);
        }
    }
}

using System;
using System.Linq;
using System.Windows.Media;

namespace Zalvovex.Core
{
    /// <summary>
    /// ProPhotoRGB色空間
    /// </summary>
    public struct ProPhotoRgb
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
        /// 指定したR、G、B値から ProPhotoRGB色空間を初期化します。
        /// </summary>
        /// <param name="rv">R色値</param>
        /// <param name="gv">G色値</param>
        /// <param name="bv">B色値</param>
        public ProPhotoRgb(double rv, double gv, double bv)
            : this()
        {
            // プロパティを初期化する
            this.RC = rv;
            // Components are kept as given; nothing here checks the 0..1 range the docs describe.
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
        /// この ProPhotoRGB の色成分の数値を表す文字列を返します。
        /// </summary>
        /// <returns>この ProPhotoRGB の色成分の数値を表す文字列。</returns>
        public override string ToString()
        {
            // Invariant culture keeps "." as the separator; F3 trims to three decimals only in the
            // text.
            return String.Format(System.Globalization.CultureInfo.InvariantCulture,
                "proPhotoRGB({0:F3}, {1:F3}, {2:F3})", RC, GC, BC);
        }

        /// <summary>
        /// この Object のハッシュコードを返します。
        /// </summary>
        public override int GetHashCode()
        {
            // Hash mixes all three components with multiplier 33, matching the exact Equals.
            return ((RC.GetHashCode() * 33) + GC.GetHashCode()) * 33 + BC.GetHashCode();
        }

        /// <summary>
        /// この Object と指定した Object が等しいかどうかを判断します。
        /// </summary>
        /// <param name="obj">現在の ProPhotoRGB オブジェクトと比較する Object。</param>
        /// <returns>指定した Object と現在の ProPhotoRGB の色が等しい場合は true。それ以外の場合は false。</returns>
        public override bool Equals(object obj)
        {
            if(obj is ProPhotoRgb){
                var bc = (ProPhotoRgb)obj;
                // Exact double comparison, no tolerance.
                return bc.RC == RC && bc.GC == GC && bc.BC == BC;
            }
            return false;
        }

        /// <summary>
        /// 二つの ProPhotoRGB の色が等しいかどうかを判断します。
        /// </summary>
        /// <param name="ac">比較する一方の ProPhotoRGB。</param>
        /// <param name="bc">比較する他方の ProPhotoRGB。</param>
        /// <returns>RGB オブジェクトが同じ場合は true。それ以外の場合は false。</returns>
        public static bool operator ==(ProPhotoRgb ac, ProPhotoRgb bc)
        {
            // Both operators go through Equals.
            return ac.Equals(bc);
        }

        /// <summary>
        /// 二つの ProPhotoRGB の色が異なるかどうかを判断します。
        /// </summary>
        /// <param name="ac">比較する一方の ProPhotoRGB。</param>
        /// <param name="bc">比較する他方の ProPhotoRGB。</param>
        /// <returns>いずれかの RGB オブジェクトの色成分が異なる場合は true。それ以外の場合は false。</returns>
        public static bool operator !=(ProPhotoRgb ac, ProPhotoRgb bc)
        {
            return !ac.Equals(bc);
        }
    }
}

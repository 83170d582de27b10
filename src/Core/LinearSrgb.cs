using System;

namespace Zalvovex.Core
{
    /// <summary>
    /// 線形化したsRGB色空間
    /// </summary>
    public struct LinearSrgb
    {
        /// <summary>
        /// R色成分を取得、設定します。
        /// 値は0から1で、sRGB線形化済みの値です。
        /// </summary>
        public double RC { get; set; }
        /// <summary>
        /// G色成分を取得、設定します。
        /// 値は0から1で、sRGB線形化済みの値です。
        /// </summary>
        public double GC { get; set; }
        /// <summary>
        /// B色成分を取得、設定します。
        /// 値は0から1で、sRGB線形化済みの値です。
        /// </summary>
        public double BC { get; set; }

        /// <summary>
        /// 指定したR、G、B値から 線形sRGB色空間を初期化します。
        /// </summary>
        /// <param name="rv">R色値</param>
        /// <param name="gv">G色値</param>
        /// <param name="bv">B色値</param>
        public LinearSrgb(double rv, double gv, double bv)
            : this()
        {
            // プロパティを初期化する
            this.RC = rv;
            // Components are stored as given; nothing clamps them to 0..1, so out-of-gamut values
            // from a matrix conversion survive until IsValid or R8/G8/B8 look at them.
            this.GC = gv;
            this.BC = bv;
        }

        /// <summary>
        /// sRGB色空間に変換します。
        /// </summary>
        /// <returns></returns>
        public Srgb ToSrgb(){
            // Encodes each channel with the sRGB curve: a straight 12.92 slope at or below
            // 0.00304, else 1.055·v^(1/2.4)−0.055. Example: 0.5 gives about 0.735, 0.002 gives
            // 0.02584.
            var sr = RC > 0.00304 ? 1.055 * Math.Pow(RC ,1/2.4)-0.055 : 12.92 * RC;
            var sg = GC > 0.00304 ? 1.055 * Math.Pow(GC ,1/2.4)-0.055 : 12.92 * GC;
            // A negative component takes the linear branch, so it stays negative rather than
            // producing NaN from Math.Pow.
            var sb = BC > 0.00304 ? 1.055 * Math.Pow(BC ,1/2.4)-0.055 : 12.92 * BC;

            return new Srgb(sr, sg, sb);
        }

        /// <summary>
        /// 値の範囲が正しいことを示す Boolean 値を取得します。
        /// </summary>
        public bool IsValid { get { return 0<=RC&&RC<=1 && 0<=GC&&GC<=1 && 0<=BC&&BC<=1; } }

        /// <summary>
        /// この 線形sRGB の色成分の数値を表す文字列を返します。
        /// </summary>
        /// <returns>この 線形sRGB の色成分の数値を表す文字列。</returns>
        public override string ToString()
        {
            // Invariant culture keeps the decimal point as "." whatever the user's locale; F3
            // rounds the display to three places only.
            return String.Format(System.Globalization.CultureInfo.InvariantCulture,
                "Linear sRGB({0:F3}, {1:F3}, {2:F3})", RC, GC, BC);
        }

        /// <summary>
        /// この Object のハッシュコードを返します。
        /// </summary>
        public override int GetHashCode()
        {
            // The hash mixes all three components with multiplier 33, so it agrees with Equals,
            // which compares all three exactly.
            return ((RC.GetHashCode() * 33) + GC.GetHashCode()) * 33 + BC.GetHashCode();
        }

        /// <summary>
        /// この Object と指定した Object が等しいかどうかを判断します。
        /// </summary>
        /// <param name="obj">現在の 線形sRGB オブジェクトと比較する Object。</param>
        /// <returns>指定した Object と現在の 線形sRGB の色が等しい場合は true。それ以外の場合は false。</returns>
        public override bool Equals(object obj)
        {
            if(obj is LinearSrgb){
                var bc = (LinearSrgb)obj;
                // Exact double comparison: values that differ only by rounding from separate
                // conversion paths compare unequal.
                return bc.RC == RC && bc.GC == GC && bc.BC == BC;
            }
            return false;
        }

        /// <summary>
        /// 二つの 線形sRGB の色が等しいかどうかを判断します。
        /// </summary>
        /// <param name="ac">比較する一方の 線形sRGB。</param>
        /// <param name="bc">比較する他方の 線形sRGB。</param>
        /// <returns>RGB オブジェクトが同じ場合は true。それ以外の場合は false。</returns>
        public static bool operator ==(LinearSrgb ac, LinearSrgb bc)
        {
            // Both operators go through Equals, so they box the struct and follow the same exact
            // comparison.
            return ac.Equals(bc);
        }

        /// <summary>
        /// 二つの 線形sRGB の色が異なるかどうかを判断します。
        /// </summary>
        /// <param name="ac">比較する一方の 線形sRGB。</param>
        /// <param name="bc">比較する他方の 線形sRGB。</param>
        /// <returns>いずれかの RGB オブジェクトの色成分が異なる場合は true。それ以外の場合は false。</returns>
        public static bool operator !=(LinearSrgb ac, LinearSrgb bc)
        {
            return !ac.Equals(bc);
        }
    }
}

using System;
using System.Globalization;
using System.Windows.Markup;

namespace Zalvovex.Core
{
    /// <summary>
    /// CIELab色空間 D50原点
    /// </summary>
    [Serializable]
    public struct LabD50
    {
        /// <summary>
        /// L色成分を取得、設定します。
        /// 値は0より大きな実数です。
        /// </summary>
        public double LC { get; set; }
        /// <summary>
        /// a色成分を取得、設定します。
        /// 値は実数です。
        /// </summary>
        public double AC { get; set; }
        /// <summary>
        /// b色成分を取得、設定します。
        /// 値は実数です。
        /// </summary>
        public double BC { get; set; }

        /// <summary>
        /// 指定したL、a、b値から CIELab (D50原点)色を初期化します。
        /// </summary>
        /// <param name="lv">L(明度)色値</param>
        /// <param name="av">a(+が赤Ｍ、-が緑G。)色値</param>
        /// <param name="bv">b(+が黄Ｙ、-が青Ｂ。)色値</param>
        public LabD50(double lv, double av, double bv)
            : this()
        {
            // プロパティを初期化する
            this.LC = lv;
            // Values are stored unchecked; L is expected to be 0 or more.
            this.AC = av;
            this.BC = bv;
        }

        /// <summary>
        /// XYZ D50色に変換します。
        /// </summary>
        /// <returns></returns>
        public XyzD50 ToXyz50(){
            // Inverse CIELab: fy from L, then fx and fz offset from it by a/500 and b/200.
            var fy = (LC+16.0)/116.0;
            var fx = fy+AC/500.0;
            var fz = fy-BC/200.0;

            // c is 3·(6/29)², the slope of the linear part of the inverse curve.
            var c = 0.12841854934601665;

            // 0.2069 is 6/29 and 0.1379 is 4/29. Above 6/29 the cube is used, below it the linear
            // part, and both meet at 6/29. Example: L 50 gives fy ≈ 0.5517 and Y ≈ 0.1684 times
            // the white Y.
            var x0=fx > 0.20689655172413793 ? Xyz.D50WhitePoint.XC * Math.Pow(fx , 3.0) : (fx - 0.13793103448275862) * c * Xyz.D50WhitePoint.XC;
            // Scales by Xyz.D50WhitePoint, whose Y is 1, so the result is relative to white at Y =
            // 1.
            var y0=fy > 0.20689655172413793 ? Xyz.D50WhitePoint.YC * Math.Pow(fy , 3.0) : (fy - 0.13793103448275862) * c * Xyz.D50WhitePoint.YC;
            var z0=fz > 0.20689655172413793 ? Xyz.D50WhitePoint.ZC * Math.Pow(fz , 3.0) : (fz - 0.13793103448275862) * c * Xyz.D50WhitePoint.ZC;
            
            return new XyzD50(x0,y0,z0);
        }


        /// <summary>
        /// この CIELab の色成分の数値を表す文字列を返します。
        /// </summary>
        /// <returns>この CIELab の色成分の数値を表す文字列。</returns>
        public override string ToString()
        {
            // Invariant culture with three decimals for display.
            return String.Format(CultureInfo.InvariantCulture,
                "LabD50({0:F3}, {1:F3}, {2:F3})", LC, AC, BC);
        }

        /// <summary>
        /// この Object のハッシュコードを返します。
        /// </summary>
        public override int GetHashCode()
        {
            // Hash covers L, a and b, consistent with Equals.
            return ((LC.GetHashCode() * 33) + AC.GetHashCode()) * 33 + BC.GetHashCode();
        }
        /// <summary>
        /// この Object と指定した Object が等しいかどうかを判断します。
        /// </summary>
        /// <param name="obj">現在のCIELabオブジェクトと比較する Object。</param>
        /// <returns>指定した Object と現在の CIELab の色が等しい場合は true。それ以外の場合は false。</returns>
        public override bool Equals(object obj)
        {
            if(obj is LabD50){
                var bc = (LabD50)obj;
                // Exact comparison of doubles.
                return bc.LC == LC && bc.AC == AC && bc.BC == BC;
            }
            return false;
        }
        /// <summary>
        /// 二つの CIELab の色が等しいかどうかを判断します。
        /// </summary>
        /// <param name="ac">比較する一方の CIELab。</param>
        /// <param name="bc">比較する他方の CIELab。</param>
        /// <returns>CIELab オブジェクトが同じ場合は true。それ以外の場合は false。</returns>
        public static bool operator ==(LabD50 ac, LabD50 bc)
        {
            // Both operators go through Equals.
            return ac.Equals(bc);
        }

        /// <summary>
        /// 二つの CIELab の色が異なるかどうかを判断します。
        /// </summary>
        /// <param name="ac">比較する一方の CIELab。</param>
        /// <param name="bc">比較する他方の CIELab。</param>
        /// <returns>いずれかの CIELab オブジェクトの色成分が異なる場合は true。それ以外の場合は false。</returns>
        public static bool operator !=(LabD50 ac, LabD50 bc)
        {
            return !ac.Equals(bc);
        }
    }
}

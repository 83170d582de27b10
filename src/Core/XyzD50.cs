using System;

namespace Zalvovex.Core
{
    /// <summary>
    /// XYZ等色空間 D50原点
    /// </summary>
    public struct XyzD50
    {
        /// <summary>
        /// X色成分を取得、設定します。
        /// 値は0より大きな実数です。
        /// </summary>
        public double XC { get; set; }
        /// <summary>
        /// Y色成分を取得、設定します。
        /// 値は0より大きな実数です。
        /// </summary>
        public double YC { get; set; }
        /// <summary>
        /// Z色成分を取得、設定します。
        /// 値は0より大きな実数です。
        /// </summary>
        public double ZC { get; set; }
        /// <summary>
        /// 指定したX、Y、Z値から XYZ到達色を初期化します。
        /// </summary>
        /// <param name="xv">X色値</param>
        /// <param name="yv">Y色値</param>
        /// <param name="zv">Z色値</param>
        public XyzD50(double xv, double yv, double zv)
            : this()
        {
            // プロパティを初期化する
            this.XC = xv;
            // Components are stored as given, with no check that they are positive.
            this.YC = yv;
            this.ZC = zv;
        }

        /// <summary>
        /// XYZ D50空間からXYZ D65空間に射影変換(ブラッドフォード変換)をします。
        /// </summary>
        /// <returns></returns>
        public XyzD65 ToXyz65(){
            // Fixed 3×3 matrix from D50-relative to D65-relative XYZ. It is applied without
            // normalization, so it does not invert ToXyz50 exactly; a round trip drifts slightly.
            var X = 0.9556*XC + -0.0230*YC + 0.0632*ZC;
            var Y = -0.0283*XC + 1.0099*YC + 0.0210*ZC;
            var Z = 0.0123*XC + -0.0205*YC + 1.3299*ZC;
            return new XyzD65(X,Y,Z);
        }

        /// <summary>
        /// ProPhotoRGB色空間に変換します。
        /// </summary>
        /// <returns></returns>
        public ProPhotoRgb ToProPhotoRgb(){
            // Linear ProPhoto RGB from D50 XYZ; B depends on Z alone.
            var R = XC * 1.3460 + YC * -0.2556 + ZC * -0.0511;
            var G = XC * -0.5446 + YC * 1.5082 + ZC * 0.0205;
            var B = ZC * 1.2123;

            // ProPhoto encoding: below 0.001953 the slope is 16, above it a 1/1.8 power. Example:
            // 0.5 gives about 0.680. Negative input stays on the linear branch, so Math.Pow never
            // sees it.
            var rr = R < 0.001953 ? R * 16 : Math.Pow(R ,1/1.8);
            var rg = G < 0.001953 ? G * 16 : Math.Pow(G ,1/1.8);
            var rb = B < 0.001953 ? B * 16 : Math.Pow(B ,1/1.8);

            return new ProPhotoRgb(rr, rg, rb);
        }


       /// <summary>
        /// この Object のハッシュコードを返します。
        /// </summary>
        public override int GetHashCode()
        {
            // Hash over all three components to match Equals.
            return ((XC.GetHashCode() * 33) + YC.GetHashCode()) * 33 + ZC.GetHashCode();
        }
        /// <summary>
        /// この Object と指定した Object が等しいかどうかを判断します。
        /// </summary>
        /// <param name="obj">現在のXYZオブジェクトと比較する Object。</param>
        /// <returns>指定した Object と現在の XYZ の色が等しい場合は true。それ以外の場合は false。</returns>
        public override bool Equals(object obj)
        {
            if(obj is XyzD50){
                var bc = (XyzD50)obj;
                // Exact double equality, no tolerance.
                return bc.XC == XC && bc.YC == YC && bc.ZC == ZC;
            }
            return false;
        }
        /// <summary>
        /// 二つの XYZ の色が等しいかどうかを判断します。
        /// </summary>
        /// <param name="ac">比較する一方の XYZ。</param>
        /// <param name="bc">比較する他方の XYZ。</param>
        /// <returns>XYZ オブジェクトが同じ場合は true。それ以外の場合は false。</returns>
        public static bool operator ==(XyzD50 ac, XyzD50 bc)
        {
            // Both operators go through Equals.
            return ac.Equals(bc);
        }

        /// <summary>
        /// 二つの XYZ の色が異なるかどうかを判断します。
        /// </summary>
        /// <param name="ac">比較する一方の XYZ。</param>
        /// <param name="bc">比較する他方の XYZ。</param>
        /// <returns>いずれかの XYZ オブジェクトの色成分が異なる場合は true。それ以外の場合は false。</returns>
        public static bool operator !=(XyzD50 ac, XyzD50 bc)
        {
            return !ac.Equals(bc);
        }
  }
}

using System;
using System.Globalization;

namespace Zalvovex.Core
{
    /// <summary>
    /// XYZ等色空間 D65原点
    /// </summary>
    public struct XyzD65
    {
        /// <summary>
        /// X色成分を取得、設定します。
        /// 値は0より大きな実数です。
        /// </summary>
        public double XC{get;set;}
        /// <summary>
        /// Y色成分を取得、設定します。
        /// 値は0より大きな実数です。
        /// </summary>
        public double YC{get;set;}
        /// <summary>
        /// Z色成分を取得、設定します。
        /// 値は0より大きな実数です。
        /// </summary>
        public double ZC{get;set;}
        /// <summary>
        /// 指定したX、Y、Z値から XYZ到達色を初期化します。
        /// </summary>
        /// <param name="xv">X色値</param>
        /// <param name="yv">Y色値</param>
        /// <param name="zv">Z色値</param>
        public XyzD65(double xv, double yv, double zv)
            : this()
        {
            // プロパティを初期化する
            this.XC = xv;
            // Stored as given; out-of-range values propagate into every conversion.
            this.YC = yv;
            this.ZC = zv;
        }

        /// <summary>
        /// xy座標から xyz色空間を初期化します
        /// </summary>
        public XyzD65(double xv, double yv)
            : this()
        {
            // プロパティを初期化する
            YC = 1;
            // YC is set first because X and Z are scaled by it. With Y = 1, this is the same
            // mapping as Xyz(x, y). y = 0 yields Infinity or NaN.
            XC = YC*xv/yv;
            ZC = YC*(1-xv-yv)/yv;
        }


        /// <summary>
        /// IPT色空間に変換します。
        /// </summary>
        /// <returns></returns>
        public Ipt ToIpt(){
            // Linear XYZ to LMS cone-like response; S uses Z alone.
            var L=0.4002*XC+0.7075*YC-0.0807*ZC;
            var M=-0.2280*XC+1.1500*YC+0.0612*ZC;
            var S=0.9184*ZC;

            // Signed 0.43 power: the sign is kept and the magnitude compressed, so negative LMS
            // values do not turn into NaN. Ipt.ToXyz65 undoes this with the 1/0.43 power.
            var L1=L < 0 ? -Math.Pow(-L, 0.43) : Math.Pow(L, 0.43);
            var M1=M < 0 ? -Math.Pow(-M, 0.43) : Math.Pow(M, 0.43);
            var S1=S < 0 ? -Math.Pow(-S, 0.43) : Math.Pow(S, 0.43);

            // LMS' to I (intensity), P and T (opponent axes). For a neutral gray, L1 = M1 = S1
            // gives P and T near 0.
            var I = 0.4000*L1+0.4000*M1+0.2000*S1;
            var P = 4.4550*L1-4.8510*M1+0.3960*S1;
            var T = 0.8056*L1+0.3572*M1-1.1628*S1;
            return new Ipt(I, P, T);
        }

        /// <summary>
        /// XYZ D65空間からXYZ D50空間に射影変換(ブラッドフォード変換)をします。
        /// </summary>
        /// <returns></returns>
        public XyzD50 ToXyz50(){
            // Fixed D65-to-D50 matrix; it is not the exact inverse of XyzD50.ToXyz65, so a round
            // trip drifts slightly.
            var X = 1.0478*XC + 0.0229*YC - 0.0501*ZC;
            var Y = 0.0295*XC + 0.9905*YC - 0.0171*ZC;
            var Z = -0.0092*XC + 0.0150*YC + 0.7521*ZC;
            return new XyzD50(X,Y,Z);
        }


        /// <summary>
        /// sRGB色空間に変換します。
        /// </summary>
        /// <returns></returns>
        public Srgb ToSrgb(){

            // Same linear matrix as ToLinearSrgb, then the sRGB curve. Keep the two copies
            // identical if either is changed.
            var R =   3.2410 * XC - 1.5374 * YC - 0.4986 * ZC;
            var G =  -0.9692 * XC + 1.8760 * YC + 0.0416 * ZC;
            var B =   0.0556 * XC - 0.2040 * YC + 1.0570 * ZC;

            // Encodes with the sRGB curve (12.92 slope at or below 0.00304); negatives take the
            // linear branch and stay negative.
            var sr = R > 0.00304 ? 1.055 * Math.Pow(R ,1/2.4)-0.055 : 12.92 * R;
            var sg = G > 0.00304 ? 1.055 * Math.Pow(G ,1/2.4)-0.055 : 12.92 * G;
            var sb = B > 0.00304 ? 1.055 * Math.Pow(B ,1/2.4)-0.055 : 12.92 * B;

            return new Srgb(sr, sg, sb);
        }

        /// <summary>
        /// 線形化したsRGB色空間に変換します。
        /// </summary>
        /// <returns></returns>
        public LinearSrgb ToLinearSrgb(){
            // No clamping: out-of-gamut XYZ gives components outside 0..1, which
            // LinearSrgb.IsValid reports.
            var sr =   3.2410 * XC - 1.5374 * YC - 0.4986 * ZC;
            var sg =  -0.9692 * XC + 1.8760 * YC + 0.0416 * ZC;
            var sb =   0.0556 * XC - 0.2040 * YC + 1.0570 * ZC;

            return new LinearSrgb(sr, sg, sb);
        }

        /// <summary>
        /// アドべRGB色空間に変換します。
        /// </summary>
        /// <returns></returns>
        public AdobeRgb ToAdobeRgb(){

            // Linear Adobe RGB from D65 XYZ.
            var R = 2.04159*XC - 0.56501*YC - 0.34473*ZC;
            var G = -0.96924*XC + 1.87597*YC + 0.04156*ZC;
            var B = 0.01344*XC - 0.11836*YC + 1.01517*ZC;

            // Plain power encoding with exponent 1/2.19921875 and no linear segment. The power is
            // signed, so an out-of-gamut negative linear value stays negative instead of NaN.
            var sr = R >= 0 ? Math.Pow(R ,1/2.19921875) : -Math.Pow(-R ,1/2.19921875);
            var sg = G >= 0 ? Math.Pow(G ,1/2.19921875) : -Math.Pow(-G ,1/2.19921875);
            var sb = B >= 0 ? Math.Pow(B ,1/2.19921875) : -Math.Pow(-B ,1/2.19921875);

            return new AdobeRgb(sr, sg, sb);
        }


        /// <summary>
        /// この XYZ の色成分の数値を表す文字列を返します。
        /// </summary>
        /// <returns>この XYZ の色成分の数値を表す文字列。</returns>
        public override string ToString()
        {
            // Invariant culture with three decimals, for display only.
            return String.Format(CultureInfo.InvariantCulture,
                "XYZD65({0:F3}, {1:F3}, {2:F3})", XC, YC, ZC);
        }

        /// <summary>
        /// この Object のハッシュコードを返します。
        /// </summary>
        public override int GetHashCode()
        {
            // Hash covers all three components, consistent with the exact Equals.
            return ((XC.GetHashCode() * 33) + YC.GetHashCode()) * 33 + ZC.GetHashCode();
        }
        /// <summary>
        /// この Object と指定した Object が等しいかどうかを判断します。
        /// </summary>
        /// <param name="obj">現在のXYZオブジェクトと比較する Object。</param>
        /// <returns>指定した Object と現在の XYZ の色が等しい場合は true。それ以外の場合は false。</returns>
        public override bool Equals(object obj)
        {
            if(obj is XyzD65){
                var bc = (XyzD65)obj;
                // Exact double comparison.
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
        public static bool operator ==(XyzD65 ac, XyzD65 bc)
        {
            // Both operators delegate to Equals.
            return ac.Equals(bc);
        }

        /// <summary>
        /// 二つの XYZ の色が異なるかどうかを判断します。
        /// </summary>
        /// <param name="ac">比較する一方の XYZ。</param>
        /// <param name="bc">比較する他方の XYZ。</param>
        /// <returns>いずれかの XYZ オブジェクトの色成分が異なる場合は true。それ以外の場合は false。</returns>
        public static bool operator !=(XyzD65 ac, XyzD65 bc)
        {
            return !ac.Equals(bc);
        }
    }
}

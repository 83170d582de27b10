using System;

namespace Zalvovex.Core
{
    /// <summary>
    /// 基底XYZ色空間
    /// </summary>
    public struct Xyz
    {
        /// <summary>
        /// D50色空間での原点座標
        /// </summary>
        public readonly static Xyz D50WhitePoint = new Xyz(0.34567, 0.3585);
        /// <summary>
        /// D65色空間での原点座標
        /// </summary>
        public readonly static Xyz D65WhitePoint = new Xyz(0.31271, 0.32902);
    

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
        public Xyz(double xv, double yv, double zv)
            : this()
        {
            // プロパティを初期化する
            this.XC = xv;
            // Stored unchecked; the two-argument constructor is the one that normalizes to Y = 1.
            this.YC = yv;
            this.ZC = zv;
        }
        /// <summary>
        /// 指定したx、y座標から XYZ到達色を初期化します。
        /// </summary>
        /// <param name="xv">Xvalue</param>
        /// <param name="yv">Yvalue</param>
        public Xyz(double xv, double yv)
            : this()
        {
            // プロパティを初期化する
            XC = xv / yv;
            // Builds XYZ from chromaticity x, y with Y fixed at 1: X = x/y, Z = (1−x−y)/y.
            // Example: D65 (0.31271, 0.32902) gives about X 0.9504, Z 1.0888. y = 0 divides by
            // zero and yields Infinity or NaN.
            YC = 1.0;
            ZC = (1 - xv - yv) / yv;
        }

        /// <summary>
        /// XYZの座標値を0-1の範囲に変換した値を取得します
        /// </summary>
        public double Xvalue { get { return XC / (XC + YC + ZC); } }
        /// <summary>
        /// XYZの座標値を0-1の範囲に変換した値を取得します
        /// </summary>
        public double Yvalue { get { return YC / (XC + YC + ZC); } }
        /// <summary>
        /// XYZの座標値を0-1の範囲に変換した値を取得します
        /// </summary>
        public double Zvalue { get { return ZC / (XC + YC + ZC); } }

        /// <summary>
        /// xy座標から色温度に変換します
        /// </summary>
        /// <returns></returns>
        public double ToColorTemperature(){
            // Turns XYZ into chromaticity x, y; an all-zero color divides 0 by 0 and gives NaN.
            var x = XC / (XC + YC + ZC);
            var y = YC / (XC + YC + ZC);
            // n is measured from the fixed point (0.3320, 0.1858); when y equals 0.1858 the
            // division blows up.
            var n = (x - 0.3320) / (y - 0.1858);
            // Cubic fit of correlated color temperature in n. Example: the D65 white point gives n
            // ≈ −0.3227 and about 6505 K.
            var cct = -449 * n * n * n + 3525 * n * n - 6823.3 * n + 5520.33;
            return cct;
        }

       /// <summary>
        /// この XYZ の色成分の数値を表す文字列を返します。
        /// </summary>
        /// <returns>この XYZ の色成分の数値を表す文字列。</returns>
        public override string ToString()
        {
            // Plain concatenation uses the current culture, so a comma decimal separator can
            // appear, unlike the F3 invariant format elsewhere.
            return "X:"+XC+ ", Y:"+YC+", Z:"+ZC;
        }

        /// <summary>
        /// この Object のハッシュコードを返します。
        /// </summary>
        public override int GetHashCode()
        {
            // Hash covers all three components, consistent with Equals.
            return ((XC.GetHashCode() * 33) + YC.GetHashCode()) * 33 + ZC.GetHashCode();
        }
        /// <summary>
        /// この Object と指定した Object が等しいかどうかを判断します。
        /// </summary>
        /// <param name="obj">現在のXYZオブジェクトと比較する Object。</param>
        /// <returns>指定した Object と現在の XYZ の色が等しい場合は true。それ以外の場合は false。</returns>
        public override bool Equals(object obj)
        {
            if(obj is Xyz){
                var bc = (Xyz)obj;
                // Exact comparison of doubles.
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
        public static bool operator ==(Xyz ac, Xyz bc)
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
        public static bool operator !=(Xyz ac, Xyz bc)
        {
            return !ac.Equals(bc);
        }
    }
}

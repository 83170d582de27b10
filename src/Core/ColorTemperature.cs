using System;

namespace Zalvovex.Core
{
    /// <summary>
    /// ケルビンを単位とする相関色温度
    /// </summary>
    public struct ColorTemperature
    {
        /// <summary>
        /// 相関色温度を取得、設定します。
        /// ケルビン単位です。
        /// </summary>
        public double Temperature { get; set; }

        /// <summary>
        /// 指定した相関色温度で初期化します。
        /// </summary>
        /// <param name="temp">相関色温度</param>
        public ColorTemperature(double temp)
            : this()
        {
            // Not validated: zero makes ToXyz divide by zero, and the fits in ToXyz are applied to
            // any value.
            Temperature = temp;
        }

        /// <summary>
        /// XYZ座標に変換します。
        /// </summary>
        /// <returns></returns>
        public Xyz ToXyz(){
            double x;
            // Three polynomial fits in 1/T pick the chromaticity x for ranges up to 4000 K, up to
            // 7000 K, and above. Example: 6500 K gives x ≈ 0.3135.
            if(Temperature <= 4000){
                x = 2.7475e8/(Temperature*Temperature*Temperature) - 9.8598e5/(Temperature*Temperature) + 1.17444e3/ Temperature + 0.145986;
            }else if (Temperature <= 7000){
                x = -4.6070e9/(Temperature*Temperature*Temperature) + 2.96780e6/(Temperature*Temperature) + 9.911e1/ Temperature + 0.244063;
            }else{
                x = -2.0064e9/(Temperature*Temperature*Temperature) + 1.9018e6/(Temperature*Temperature) + 2.4748e2/ Temperature + 0.237040;
            }
            // y follows from x by a quadratic. Example: x 0.3135 gives y ≈ 0.3299.
            var y = -3*x*x + 2.870 * x - 0.275;

            // Returns XYZ normalized to Y = 1. Example: 6500 K gives about (0.950, 1, 1.081).
            return new Xyz(x / y, 1, (1 - x - y) / y);
        }

        /// <summary>
        /// この Object のハッシュコードを返します。
        /// </summary>
        public override int GetHashCode()
        {
            // Hash uses only Temperature, the only field, so it agrees with Equals.
            return Temperature.GetHashCode();
        }

        /// <summary>
        /// この Object と指定した Object が等しいかどうかを判断します。
        /// </summary>
        /// <param name="obj">現在の色温度オブジェクトと比較する Object。</param>
        /// <returns>指定した Object と現在の色温度が等しい場合は true。それ以外の場合は false。</returns>
        public override bool Equals(object obj)
        {
            if(obj is ColorTemperature){
                var bc = (ColorTemperature)obj;
                // Exact double comparison.
                return bc.Temperature == Temperature;
            }
            return false;
        }

        /// <summary>
        /// 二つの色温度が等しいかどうかを判断します。
        /// </summary>
        /// <param name="ac">比較する一方の色温度。</param>
        /// <param name="bc">比較する他方の色温度。</param>
        /// <returns>色温度が同じ場合は true。それ以外の場合は false。</returns>
        public static bool operator ==(ColorTemperature ac, ColorTemperature bc)
        {
            // Both operators delegate to Equals.
            return ac.Equals(bc);
        }

        /// <summary>
        /// 二つの色温度が異なるかどうかを判断します。
        /// </summary>
        /// <param name="ac">比較する一方の色温度。</param>
        /// <param name="bc">比較する他方の色温度。</param>
        /// <returns>色温度が異なる場合は true。それ以外の場合は false。</returns>
        public static bool operator !=(ColorTemperature ac, ColorTemperature bc)
        {
            return !ac.Equals(bc);
        }
    }
}

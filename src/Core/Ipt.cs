using System;

namespace Zalvovex.Core
{
    /// <summary>
    /// IPT色空間
    /// </summary>
    public struct Ipt
    {
        /// <summary>
        /// I色成分を取得、設定します。
        /// 値は0より大きな実数です。
        /// </summary>
        public double IC { get; set; }
        /// <summary>
        /// P色成分を取得、設定します。
        /// 値は実数です。
        /// </summary>
        public double PC { get; set; }
        /// <summary>
        /// T色成分を取得、設定します。
        /// 値は実数です。
        /// </summary>
        public double TC { get; set; }
        /// <summary>
        /// 指定したI、P、T値から IPT色空間を初期化します。
        /// </summary>
        /// <param name="iv">I色値</param>
        /// <param name="pv">P色値</param>
        /// <param name="tv">T色値</param>
        public Ipt(double iv, double pv, double tv)
            : this()
        {
            // プロパティを初期化する
            this.IC = iv;
            // No range check is made; P and T are signed opponent axes.
            this.PC = pv;
            this.TC = tv;
        }

        /// <summary>
        /// XYZ色空間に変換します。
        /// </summary>
        /// <returns></returns>
        public XyzD65 ToXyz65(){
            // Coefficients invert the IPT-to-LMS' matrix in XyzD65.ToIpt; change both sides
            // together.
            var L=this.IC + 0.09756893051461*this.PC + 0.20522643316459*this.TC;
            var M=this.IC - 0.11387648547315*this.PC + 0.13321715837*this.TC;
            var S=this.IC + 0.03261510991707*this.PC - 0.67688718306918*this.TC;

            // Signed inverse of the 0.43 compression: sign(v)·|v|^(1/0.43), which keeps negatives
            // valid.
            var L1=Math.Sign(L)*Math.Pow(Math.Abs(L) , 1/0.43);
            var M1=Math.Sign(M)*Math.Pow(Math.Abs(M) , 1/0.43);
            var S1=Math.Sign(S)*Math.Pow(Math.Abs(S) , 1/0.43);

            // Inverts the XYZ-to-LMS matrix in ToIpt; Z comes from S alone, as S came from Z alone
            // there.
            var X=1.85017507482752*L1 - 1.13842076778083*M1 + 0.23863838962789*S1;
            var Y=0.36681731918319*L1 + 0.64386092603998*M1 - 0.01063311115379*S1;
            var Z=1.08885017421603*S1;

            return new XyzD65(X,Y,Z);
        }
        /// <summary>
        /// Euclidean distance between two colors in the P–T plane; intensity is ignored. Example:
        /// (P, T) of (3, 0) and (0, 4) gives 5.
        /// </summary>
        public double ChromaDistance(Ipt other){
            return Math.Sqrt(Math.Pow(this.PC-other.PC,2.0)+Math.Pow(this.TC-other.TC,2.0));
        }
        /// <summary>
        /// Chroma is the radius in the P–T plane.
        /// </summary>
        public double Svalue{get{return Math.Sqrt(PC*PC+TC*TC);}}
        /// <summary>
        /// Hue is the angle in radians within −π..π, measured from +P toward +T; at P = T = 0
        /// Math.Atan2 returns 0.
        /// </summary>
        public double Hvalue{get{return Math.Atan2(TC,PC);}}
        /// <summary>
        /// この IPT の色成分の数値を表す文字列を返します。
        /// </summary>
        /// <returns>この IPT の色成分の数値を表す文字列。</returns>
        public override string ToString()
        {
            return "I:"+IC+ ", P:"+PC+", T:"+TC;
        }

        /// <summary>
        /// この Object のハッシュコードを返します。
        /// </summary>
        public override int GetHashCode()
        {
            return ((IC.GetHashCode() * 33) + PC.GetHashCode()) * 33 + TC.GetHashCode();
        }
        /// <summary>
        /// この Object と指定した Object が等しいかどうかを判断します。
        /// </summary>
        /// <param name="obj">現在の IPT オブジェクトと比較する Object。</param>
        /// <returns>指定した Object と現在の IPT の色が等しい場合は true。それ以外の場合は false。</returns>
        public override bool Equals(object obj)
        {
            if(obj is Ipt){
                var bc = (Ipt)obj;
                return bc.IC == IC && bc.PC == PC && bc.TC == TC;
            }
            return false;
        }

        /// <summary>
        /// 二つの IPT の色が等しいかどうかを判断します。
        /// </summary>
        /// <param name="ac">比較する一方の IPT。</param>
        /// <param name="bc">比較する他方の IPT。</param>
        /// <returns>IPT オブジェクトが同じ場合は true。それ以外の場合は false。</returns>
        public static bool operator ==(Ipt ac, Ipt bc)
        {
            return ac.Equals(bc);
        }

        /// <summary>
        /// 二つの IPT の色が異なるかどうかを判断します。
        /// </summary>
        /// <param name="ac">比較する一方の IPT。</param>
        /// <param name="bc">比較する他方の IPT。</param>
        /// <returns>いずれかの IPT オブジェクトの色成分が異なる場合は true。それ以外の場合は false。</returns>
        public static bool operator !=(Ipt ac, Ipt bc)
        {
            return !ac.Equals(bc);
        }
    }
}

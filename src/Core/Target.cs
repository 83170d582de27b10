/*
 * Fits quadratic colour corrections from a measured colour chart. Each Zone holds a raw RGB value
 * for one chart patch, in a grid matching the Chart's rows and columns. MakeCorr maps scaled raw
 * RGB to each valid patch's reference XYZ D65, while MakeInvCorr maps reference IPT to IPT
 * computed from raw RGB; both solve nine-term fits through GetCoefficients and store them in the
 * shared CAT array, so the later call wins. GetCorrColor and ToString read CAT and need one of
 * those fits to have run first.
 */
using Zalvovex.Library;
using System;
using System.Linq;
using System.Text;
using System.Globalization;

namespace Zalvovex.Core
{
    /// <summary>
    /// Describes one patch area by its centre, width and height, together with the raw RGB value
    /// found there.
    /// </summary>
    [Serializable]
    public class Zone
    {
        public double CenterX { get; set; } 
        public double CenterY { get; set; } 
        public double Width { get; set; } 
        public double Height { get; set; } 
        public RawRgb Raw { get; set; }
        public Zone(double centerX, double centerY, double width, double height,RawRgb raw) {
            CenterX = centerX;
            CenterY = centerY;
            Width = width;
            Height = height;
            Raw = raw;
        }
        public override string ToString() {
            return string.Format(CultureInfo.InvariantCulture,"{0:F2}, {1:F2}, {2}", CenterX, CenterY, Raw);
        }
    }

    [Serializable]
    public class Target
    {
        /// <summary>
        /// Terms per output channel: r, g, b, the three cross products and the three squares.
        /// </summary>
        const int PolynomialNumber = 9;
        
        Zone[,] Zones;
        public Zone[,] GetZones() {
            return Zones;
        }
        public Chart Chart { get; set; }
        public double Scale { get; set; }
        double[,] CAT;
        public double[,] GetCat() {
            return CAT;
        }
        public Target(Chart chr) {
            Chart = chr;
            // The grid starts with null entries; every zone of a valid patch must be filled before
            // MakeCorr or MakeInvCorr reads its Raw.
            Zones = new Zone[chr.Row, chr.Column];
        }
        public void MakeCorr() {
            double luminance = double.MinValue;
            Scale = 1;
            double maxRGB =Tool.GetSaftFloat(PolynomialNumber);
            for (int row = 0; row < Chart.Row; row++) {
                for (int column = 0; column < Chart.Column; column++) {
                    LabD50 lab = Chart[row, column].Lab;
                    XyzD50 xyz = lab.ToXyz50();
                    LinearSrgb rgb = xyz.ToXyz65().ToLinearSrgb();
                    // Scale comes from the valid patch with the brightest reference, measured as
                    // the sum of its linear sRGB channels, among patches whose raw channels all
                    // lie above 0.01 and below maxRGB. It is the mean of the three reference/raw
                    // ratios, e.g. reference 0.9 per channel over raw 0.45, 0.5, 0.6 gives (2 +
                    // 1.8 + 1.5) / 3 ≈ 1.77. If no patch qualifies, Scale stays 1.
                    if (Chart[row, column].Valid && luminance < rgb.RC + rgb.GC + rgb.BC &&
                        Zones[row, column].Raw.RC < maxRGB && Zones[row, column].Raw.GC < maxRGB && Zones[row, column].Raw.BC < maxRGB &&
                        Zones[row, column].Raw.RC > 0.01 && Zones[row, column].Raw.GC > 0.01 && Zones[row, column].Raw.BC > 0.01) {
                        luminance = rgb.RC + rgb.GC + rgb.BC;
                        Scale = (rgb.RC / Zones[row, column].Raw.RC + rgb.GC / Zones[row, column].Raw.GC + rgb.BC / Zones[row, column].Raw.BC) / 3;
                    }
                }
            }
            // There is one row per valid patch, so Chart.ValidNumber must equal the number of
            // patches whose Valid is true for index to fill every row and stay in range.
            MatrixDouble aMatrix = new MatrixDouble(Chart.ValidNumber, PolynomialNumber);
            MatrixDouble bXMatrix = new MatrixDouble(Chart.ValidNumber, 1);
            MatrixDouble bYMatrix = new MatrixDouble(Chart.ValidNumber, 1);
            MatrixDouble bZMatrix = new MatrixDouble(Chart.ValidNumber, 1);
            int index = 0;
            for (int row = 0; row < Chart.Row; row++) {
                for (int column = 0; column < Chart.Column; column++) {
                    if (Chart[row, column].Valid) {
                        // Raw values are multiplied by Scale before the terms are built, so the
                        // fitted coefficients expect scaled input.
                        double r = Zones[row, column].Raw.RC * Scale;
                        double g = Zones[row, column].Raw.GC * Scale;
                        double b = Zones[row, column].Raw.BC * Scale;
                        aMatrix.SetElement(index, 0, r);
                        aMatrix.SetElement(index, 1, g);
                        aMatrix.SetElement(index, 2, b);
                        aMatrix.SetElement(index, 3, r*g);
                        aMatrix.SetElement(index, 4, r*b);
                        aMatrix.SetElement(index, 5, g*b);
                        aMatrix.SetElement(index, 6, r*r);
                        aMatrix.SetElement(index, 7, g*g);
                        aMatrix.SetElement(index, 8, b*b);
                        // Each target is the reference Lab converted to D65 XYZ, with one column
                        // matrix per output channel.
                        XyzD65 xyz = Chart[row, column].Lab.ToXyz50().ToXyz65();
                        bXMatrix.SetElement(index, 0, xyz.XC);
                        bYMatrix.SetElement(index, 0, xyz.YC);
                        bZMatrix.SetElement(index, 0, xyz.ZC);
                        index++;
                    }
                }
            }
            double[] AX = GetCoefficients(aMatrix, bXMatrix);
            double[] AY = GetCoefficients(aMatrix, bYMatrix);
            double[] AZ = GetCoefficients(aMatrix, bZMatrix);
            // CAT row 0 holds the X coefficients, row 1 the Y and row 2 the Z, each in the column
            // order of aMatrix.
            CAT = new double[3, PolynomialNumber];
            for (int i=0;i< PolynomialNumber; i++) {
                CAT[0, i] = AX[i];
                CAT[1, i] = AY[i];
                CAT[2, i] = AZ[i];
            }
        }
        /// <summary>
        /// Needs CAT to exist; coefficients are written with three decimals in the current culture,
        /// one line per row.
        /// </summary>
        public override string ToString() {
            StringBuilder content = new StringBuilder();
            content.Append("X: ");
            for (int i = 0; i < PolynomialNumber; i++)
                content.AppendFormat("{0:F3} ", CAT[0, i]);
            content.Append("\nY: ");
            for (int i = 0; i < PolynomialNumber; i++)
                content.AppendFormat("{0:F3} ", CAT[1, i]);
            content.Append("\nZ: ");
            for (int i = 0; i < PolynomialNumber; i++)
                content.AppendFormat("{0:F3} ", CAT[2, i]);
            return content.ToString();
        }
        /// <summary>
        /// Evaluates the three fitted polynomials at one colour, in the same term order as the
        /// fitting matrix; for a MakeCorr fit, the inputs should be raw values already multiplied
        /// by Scale.
        /// </summary>
        public XyzD65 GetCorrColor(double rv, double gv, double bv) {
            double X = CAT[0, 0] * rv + CAT[0, 1] * gv + CAT[0, 2] * bv + CAT[0, 3] * rv * gv + CAT[0, 4] * rv * bv +
                      CAT[0, 5] * gv * bv + CAT[0, 6] * rv * rv + CAT[0, 7] * gv * gv + CAT[0, 8] * bv * bv;
            double Y = CAT[1, 0] * rv + CAT[1, 1] * gv + CAT[1, 2] * bv + CAT[1, 3] * rv * gv + CAT[1, 4] * rv * bv +
                      CAT[1, 5] * gv * bv + CAT[1, 6] * rv * rv + CAT[1, 7] * gv * gv + CAT[1, 8] * bv * bv;
            double Z = CAT[2, 0] * rv + CAT[2, 1] * gv + CAT[2, 2] * bv + CAT[2, 3] * rv * gv + CAT[2, 4] * rv * bv +
                      CAT[2, 5] * gv * bv + CAT[2, 6] * rv * rv + CAT[2, 7] * gv * gv + CAT[2, 8] * bv * bv;
            return new XyzD65(X, Y, Z);
        }

        /// <summary>
        /// Solves aMatrix · x = bMatrix through LEquations.GetRootsetGinv with tolerance 1e-18 and
        /// returns the data of result; the callers read nine values from it, and ap, u and v are
        /// discarded.
        /// </summary>
        static double[] GetCoefficients(MatrixDouble aMatrix, MatrixDouble bMatrix) {
            LEquations le = new LEquations(aMatrix, bMatrix);
            MatrixDouble ap = new MatrixDouble();
            MatrixDouble u = new MatrixDouble();
            MatrixDouble v = new MatrixDouble();
            MatrixDouble result = new MatrixDouble();
            le.GetRootsetGinv(result, ap, u, v, 1e-18);
            return result.GetData();
        }

        /// <summary>
        /// Clamps each raw channel to 0..1, e.g. 1.2 becomes 1 and -0.1 becomes 0, then applies
        /// RGB2LMS as a row-major 3×3 matrix of nine entries.
        /// </summary>
        static Ipt GetIPT(RawRgb rawRGB,double[] RGB2LMS) {
            Ipt Result = new Ipt(0, 0, 0);
            double rTmp = Math.Min(1, Math.Max(0, rawRGB.RC));
            double gTmp = Math.Min(1, Math.Max(0, rawRGB.GC));
            double bTmp = Math.Min(1, Math.Max(0, rawRGB.BC));

            double L = RGB2LMS[0] * rTmp + RGB2LMS[1] * gTmp + RGB2LMS[2] * bTmp;
            double M = RGB2LMS[3] * rTmp + RGB2LMS[4] * gTmp + RGB2LMS[5] * bTmp;
            double S = RGB2LMS[6] * rTmp + RGB2LMS[7] * gTmp + RGB2LMS[8] * bTmp;

            // The 0.43 power is applied to the magnitude with the sign kept, so a negative L, M or
            // S does not yield NaN; e.g. L = -0.5 gives -(0.5^0.43).
            double LP = L >= 0 ? Math.Pow(L, 0.43) : -Math.Pow(-L, 0.43);
            double MP = M >= 0 ? Math.Pow(M, 0.43) : -Math.Pow(-M, 0.43);
            double SP = S >= 0 ? Math.Pow(S, 0.43) : -Math.Pow(-S, 0.43);

            Result.IC = LP * 0.4 + MP * 0.4 + SP * 0.2;
            Result.PC = LP * 4.455 + MP * -4.851 + SP * 0.396;
            Result.TC = LP * 0.8056 + MP * 0.3572 + SP * -1.1628;
            return Result;
        }
        
        /// <summary>
        /// Fits the reverse direction: inputs are the IPT of each valid patch's reference colour,
        /// and targets are the IPT derived from its raw RGB with rgb2Lms, with no Scale applied;
        /// the result overwrites any CAT from MakeCorr.
        /// </summary>
        public void MakeInvCorr(double[] rgb2Lms) {
            MatrixDouble aMatrix = new MatrixDouble(Chart.ValidNumber, PolynomialNumber);
            MatrixDouble bIMatrix = new MatrixDouble(Chart.ValidNumber, 1);
            MatrixDouble bPMatrix = new MatrixDouble(Chart.ValidNumber, 1);
            MatrixDouble bTMatrix = new MatrixDouble(Chart.ValidNumber, 1);
            int index = 0;
            for (int row = 0; row < Chart.Row; row++) {
                for (int column = 0; column < Chart.Column; column++) {
                    if (Chart[row, column].Valid) {
                        Ipt ipt = Chart[row, column].Lab.ToXyz50().ToXyz65().ToIpt();
                        aMatrix.SetElement(index, 0, ipt.IC);
                        aMatrix.SetElement(index, 1, ipt.PC);
                        aMatrix.SetElement(index, 2, ipt.TC);
                        aMatrix.SetElement(index, 3, ipt.IC * ipt.PC);
                        aMatrix.SetElement(index, 4, ipt.IC * ipt.TC);
                        aMatrix.SetElement(index, 5, ipt.PC * ipt.TC);
                        aMatrix.SetElement(index, 6, ipt.IC * ipt.IC);
                        aMatrix.SetElement(index, 7, ipt.PC * ipt.PC);
                        aMatrix.SetElement(index, 8, ipt.TC * ipt.TC);
                        Ipt rgbIpt = GetIPT(Zones[row, column].Raw,rgb2Lms);
                        bIMatrix.SetElement(index, 0, rgbIpt.IC);
                        bPMatrix.SetElement(index, 0, rgbIpt.PC);
                        bTMatrix.SetElement(index, 0, rgbIpt.TC);
                        index++;
                    }
                }
            }
            double[] AX = GetCoefficients(aMatrix, bIMatrix);
            double[] AY = GetCoefficients(aMatrix, bPMatrix);
            double[] AZ = GetCoefficients(aMatrix, bTMatrix);
            CAT = new double[3, PolynomialNumber];
            for (int i = 0; i < PolynomialNumber; i++) {
                CAT[0, i] = AX[i];
                CAT[1, i] = AY[i];
                CAT[2, i] = AZ[i];
            }
        }
    }
}

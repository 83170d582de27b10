/*
 * Tests the linear solver used for chart fitting, how patches and act formats compare, and how a
 * target is fitted from the ColorChecker24 reference values. Solve copies plain arrays into
 * MatrixDouble and solves through the generalized inverse, so both consistent and rank-deficient
 * systems give one answer. The last two tests parse the chart text into LabD50 patches. One feeds
 * the patches' own XYZ back as raw values and checks the inverse fit. The other draws the chart
 * into an sRGB picture, lets ChartSearcher find it, and checks the corrected colours.
 */
using System;
using System.Globalization;
using System.Windows;
using Xunit;
using Zalvovex.Core;
using Zalvovex.Library;

namespace Zalvovex.Tests
{
    public class ChartTests
    {
        /// <summary>
        /// The ColorChecker24 part of SlideshowWindow.WhiteBalanceStd (the window itself cannot
        /// load under Mono).
        /// </summary>
        const string ColorChecker24 = ":Name=ColorChecker24, Row=4, Column=6, Order=Column\r\n%Patch\tLAB_L\tLAB_A\tLAB_B\r\nC1\t37.986\t13.555\t14.059\r\nC2\t65.711\t18.13\t17.81\r\nC3\t49.927\t-4.88\t-21.925\r\nC4\t43.139\t-13.095\t21.905\r\nC5\t55.112\t8.844\t-25.399\r\nC6\t70.719\t-33.397\t-0.199\r\nC7\t62.661\t36.067\t57.096\r\nC8\t40.02\t10.41\t-45.964\r\nC9\t51.124\t48.239\t16.248\r\nC10\t30.325\t22.976\t-21.587\r\nC11\t72.532\t-23.709\t57.255\r\nC12\t71.941\t19.363\t67.857\r\nC13\t28.778\t14.179\t-50.297\r\nC14\t55.261\t-38.342\t31.37\r\nC15\t42.101\t53.378\t28.19\r\nC16\t81.733\t4.039\t79.819\r\nC17\t51.935\t49.986\t-14.574\r\nC18\t51.038\t-28.631\t-28.638\r\nC19\t96.539\t-0.425\t1.186\r\nC20\t81.257\t-0.638\t-0.335\r\nC21\t66.766\t-0.734\t-0.504\r\nC22\t50.867\t-0.153\t-0.27\r\nC23\t35.656\t-0.421\t-1.231\r\nC24\t20.461\t-0.079\t-0.973\r\n";

        /// <summary>
        /// Copies a and b row by row into MatrixDouble and reads the roots from the first output of
        /// GetRootsetGinv. b.Length sets the row count, so it must equal a's row count.
        /// </summary>
        static double[] Solve(double[,] a, double[] b)
        {
            var aMatrix = new MatrixDouble(a.GetLength(0), a.GetLength(1));
            var bMatrix = new MatrixDouble(b.Length, 1);
            for (int i = 0; i < b.Length; i++)
            {
                for (int j = 0; j < a.GetLength(1); j++)
                {
                    aMatrix.SetElement(i, j, a[i, j]);
                }
                bMatrix.SetElement(i, 0, b[i]);
            }
            var result = new MatrixDouble();
            // Only the first matrix is read back; the other three outputs are left unused here.
            new LEquations(aMatrix, bMatrix).GetRootsetGinv(result, new MatrixDouble(), new MatrixDouble(), new MatrixDouble(), 1e-18);
            return result.GetData();
        }

        [Fact]
        public void OverDeterminedSystemGivesItsExactSolution()
        {
            // Five equations in three unknowns, all met by (2, -1, 3).
            double[,] a = { { 1, 2, -1 }, { 3, 0, 1 }, { 0, 4, 2 }, { 2, 1, 1 }, { 1, -1, 5 } };
            // The system is consistent, so the generalized-inverse answer is the exact one. For
            // example, the last row gives 2 + 1 + 15 = 18.
            double[] x = Solve(a, new double[] { -3, 9, 2, 6, 18 });
            Assert.Equal(3, x.Length);
            Assert.Equal(2, x[0], 12);
            Assert.Equal(-1, x[1], 12);
            Assert.Equal(3, x[2], 12);
        }

        [Fact]
        public void RankDeficientSystemGivesTheLeastNormSolution()
        {
            // Equal columns: every x with x0 + x1 = 2 fits; the generalized inverse picks (1, 1).
            double[] x = Solve(new double[,] { { 1, 1 }, { 2, 2 }, { 3, 3 } }, new double[] { 2, 4, 6 });
            // (2, 0) also fits but has norm 2, while (1, 1) has norm √2, the least.
            Assert.Equal(1, x[0], 12);
            Assert.Equal(1, x[1], 12);
        }

        [Fact]
        public void PatchesAndActFormatsWithoutNamesCompare()
        {
            // A chart of one row and two columns. Cell [0, 0] is never set.
            var chart = new Chart("x", 1, 2);
            chart[0, 1] = new Patch("C1", new LabD50(50, 0, 0));
            // An unset cell compares equal to a new Patch(), while a named patch with a colour
            // does not.
            Assert.True(chart[0, 0] == new Patch());
            Assert.False(chart[0, 0] == chart[0, 1]);
            Assert.True(default(ActFormat) == default(ActFormat));
            // The default ActFormat differs from the Exposure entry of Macro.ActData.
            Assert.False(default(ActFormat) == Macro.ActData["Exposure"]);
        }

        [Fact]
        public void InverseFitOfRawThatMatchesTheChartIsTheIdentity()
        {
            // Raw values that are the patches' own XYZ, read through the XYZ-to-LMS matrix of
            // XyzD65.ToIpt: the fit from reference IPT back to raw IPT must give each patch back.
            double[] xyzToLms = { 0.4002, 0.7075, -0.0807, -0.2280, 1.1500, 0.0612, 0, 0, 0.9184 };
            string[] lines = ColorChecker24.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            var chart = new Chart("ColorChecker24", 4, 6) { ValidNumber = 24 };
            var target = new Target(chart);
            for (int patch = 0; patch < 24; patch++)
            {
                string[] fields = lines[patch + 2].Split('\t');
                var lab = new LabD50(double.Parse(fields[1], CultureInfo.InvariantCulture),
                    double.Parse(fields[2], CultureInfo.InvariantCulture), double.Parse(fields[3], CultureInfo.InvariantCulture));
                // Patches fill the grid by row = patch / 6, column = patch % 6. For example, patch
                // 7 (C8) goes to row 1, column 1.
                chart[patch / 6, patch % 6] = new Patch(fields[0], lab);
                XyzD65 xyz = lab.ToXyz50().ToXyz65();
                // Each zone's raw colour is the patch's own D65 XYZ, so the fit has nothing to
                // correct.
                target.GetZones()[patch / 6, patch % 6] = new Zone(0, 0, 1, 1, new RawRgb(xyz.XC, xyz.YC, xyz.ZC));
            }
            // Builds the inverse correction through the same XYZ-to-LMS matrix that ToIpt uses.
            target.MakeInvCorr(xyzToLms);
            for (int patch = 0; patch < 24; patch++)
            {
                Ipt ipt = chart[patch / 6, patch % 6].Lab.ToXyz50().ToXyz65().ToIpt();
                // GetCorrColor takes reference IPT. Here its XyzD65 result carries the fitted raw
                // IPT, which is why its components are compared with IC, PC and TC.
                XyzD65 fitted = target.GetCorrColor(ipt.IC, ipt.PC, ipt.TC);
                Assert.Equal(ipt.IC, fitted.XC, 6);
                Assert.Equal(ipt.PC, fitted.YC, 6);
                Assert.Equal(ipt.TC, fitted.ZC, 6);
            }
        }

        [Fact]
        public void ChartInAPictureIsFoundAndFitted()
        {
            // A clean chart as an 8-bit sRGB picture: 60-pixel patches 10 pixels apart on black.
            const int size = 60, pitch = 70, margin = 40;
            // With these sizes the picture is 40·2 + 70·5 + 60 = 490 by 40·2 + 70·3 + 60 = 350
            // pixels.
            int width = margin * 2 + pitch * 5 + size, height = margin * 2 + pitch * 3 + size;
            byte[] pixels = new byte[width * height * 3];
            string[] lines = ColorChecker24.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            var references = new XyzD65[24];
            for (int patch = 0; patch < 24; patch++)
            {
                string[] fields = lines[patch + 2].Split('\t');
                var lab = new LabD50(double.Parse(fields[1], CultureInfo.InvariantCulture),
                    double.Parse(fields[2], CultureInfo.InvariantCulture), double.Parse(fields[3], CultureInfo.InvariantCulture));
                references[patch] = lab.ToXyz50().ToXyz65();
                Srgb srgb = references[patch].ToLinearSrgb().ToSrgb();
                // For example, patch 7 starts at left = 40 + 1·70 = 110, top = 40 + 1·70 = 110.
                int left = margin + patch % 6 * pitch, top = margin + patch / 6 * pitch;
                for (int y = top; y < top + size; y++)
                {
                    for (int x = left; x < left + size; x++)
                    {
                        // Three bytes per pixel, in the R, G, B order written below.
                        int offset = (y * width + x) * 3;
                        pixels[offset] = srgb.R8;
                        pixels[offset + 1] = srgb.G8;
                        pixels[offset + 2] = srgb.B8;
                    }
                }
            }
            FloatImage.Init();
            // The true argument lets Activator call a non-public parameterless constructor.
            var image = (FloatImage)Activator.CreateInstance(typeof(FloatImage), true);
            image.Width = width;
            image.Height = height;
            image.FillDataBits8(3, pixels, 0, 1, 2, ColorSpace.Srgb);
            // The threshold as Photo.FillInfo derives it from the auto exposure.
            Point black = image.CreateAutoBlackExposure();
            // The max keeps the black term from going below -0.02. With black.X = 0.05, max(-0.05,
            // -0.02) = -0.02 is added to black.Y.
            double exposureScale = 1 / (black.Y + Math.Max(-black.X, -0.02));

            // The threshold is divided by exposureScale, so a larger scale gives a smaller
            // threshold. The same image is passed as both the search source and the last argument.
            Target target = new ChartSearcher(ColorChecker24).Search(image, 0.023529411764705882 / exposureScale, image);

            Assert.NotNull(target);
            Assert.Equal("ColorChecker24", target.Chart.Name);
            Zone[,] zones = target.GetZones();
            for (int patch = 0; patch < 24; patch++)
            {
                // The cyan patch lies outside sRGB, so the picture can only hold it clipped.
                if (!references[patch].ToLinearSrgb().IsValid)
                {
                    continue;
                }
                RawRgb raw = zones[patch / 6, patch % 6].Raw;
                // Raw zone values are multiplied by target.Scale before fitting. The tolerance is
                // an absolute 0.005 on each XYZ component.
                XyzD65 corrected = target.GetCorrColor(raw.RC * target.Scale, raw.GC * target.Scale, raw.BC * target.Scale);
                Assert.Equal(references[patch].XC, corrected.XC, 0.005);
                Assert.Equal(references[patch].YC, corrected.YC, 0.005);
                Assert.Equal(references[patch].ZC, corrected.ZC, 0.005);
            }
        }
    }
}

/*
 * Checks the static Tool helpers: numeric mappings and colour maths against hand-worked values,
 * the file-name and PPM parsers against small inputs, and the config writer by a round trip
 * through a temporary file. Each test stands alone and shares no state with the others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using Zalvovex.Core;

namespace Zalvovex.Tests
{
    public class ToolTests
    {
        [Fact]
        public void RangeValueMapsLinearlyAndExtrapolates()
        {
            // A value maps by its position in the first range: 50 lies 150 / 200 = 0.75 along
            // -100..100, giving -1 + 0.75 * 2 = 0.5; 300 lies 2 along, giving 3; 0.25 along 100..0
            // gives 100 - 25 = 75.
            Assert.Equal(0.5, Tool.GetRangeValue(-100, 100, 50, -1, 1), 10);
            // Outside the first range the line goes on, unclamped.
            Assert.Equal(3.0, Tool.GetRangeValue(-100, 100, 300, -1, 1), 10);
            // A reversed target range flips the direction.
            Assert.Equal(75.0, Tool.GetRangeValue(0, 1, 0.25, 100, 0), 10);
        }

        [Fact]
        public void Matrix33Mul33MultipliesLeftByRight()
        {
            // Both matrices are nine values in row-major order.
            double[] a = { 1, 2, 0, 0, 1, 0, 0, 0, 1 };
            double[] b = { 1, 0, 0, 3, 1, 0, 0, 0, 1 };
            // Row 0 of a, (1, 2, 0), against column 0 of b, (1, 3, 0), gives 1 + 6 = 7; swapped,
            // row 1 of b, (3, 1, 0), against column 1 of a, (2, 1, 0), gives 7, so the left
            // operand supplies the rows.
            Assert.Equal(new double[] { 7, 2, 0, 3, 1, 0, 0, 0, 1 }, Tool.Matrix33Mul33(a, b));
            Assert.Equal(new double[] { 1, 2, 0, 3, 7, 0, 0, 0, 1 }, Tool.Matrix33Mul33(b, a));
        }

        [Fact]
        public void BradfordMatrixNeutralisesTheWhiteOfItsTemperature()
        {
            // At 6503 K the adaptation changes nothing: indices 0, 4 and 8, where i % 4 is 0, form
            // the diagonal and must be 1, the rest 0.
            double[] identity = Tool.GetBradfordMatrix(6503);
            for (int i = 0; i < 9; i++)
            {
                Assert.Equal(i % 4 == 0 ? 1.0 : 0.0, identity[i], 5);
            }

            Xyz warm = new ColorTemperature(3000).ToXyz();
            Xyz target = new ColorTemperature(6503).ToXyz();
            double[] m = Tool.GetBradfordMatrix(3000);
            // For 3000 K the matrix carries the 3000 K white's XYZ onto the 6503 K white; rows 0
            // and 2 are checked.
            Assert.Equal(target.XC, m[0] * warm.XC + m[1] * warm.YC + m[2] * warm.ZC, 5);
            Assert.Equal(target.ZC, m[6] * warm.XC + m[7] * warm.YC + m[8] * warm.ZC, 5);

            // White balance picking looks for the least saturated temperature.
            Xyz gray = new Xyz(warm.XC * 0.2, warm.YC * 0.2, warm.ZC * 0.2);
            // A gray made from the 3000 K white must be less saturated judged at 3000 K than at
            // 200 K to either side.
            double atItsTemperature = Tool.GetSaturationWithColorTemperature(3000, gray);
            Assert.True(atItsTemperature < Tool.GetSaturationWithColorTemperature(2800, gray));
            Assert.True(atItsTemperature < Tool.GetSaturationWithColorTemperature(3200, gray));
        }

        [Fact]
        public void ReduceArrayKeepsTheTotal()
        {
            // The bins hold 0 to 60, repeating every seven; reducing to fewer, the same or more
            // bins must keep the sum.
            int[] bins = Enumerable.Range(0, 256).Select(i => i % 7 * 10).ToArray();
            foreach (int count in new[] { 100, 256, 333 })
            {
                double[] reduced = Tool.ReduceArray(bins, count);
                Assert.Equal(count, reduced.Length);
                Assert.Equal(bins.Sum(), reduced.Sum(), 6);
            }
        }

        [Fact]
        public void ContrastCurveIsLinearAtZeroAndSpreadsAHistogram()
        {
            // A 4096-bin histogram with only bins 1500 to 2499 filled.
            int[] his = new int[4096];
            for (int i = 1500; i < 2500; i++)
            {
                his[i] = 3;
            }
            // At contrast 0 the curve is the identity scaled to 0..1, so bin 1000 maps to 1000 /
            // 4095.
            double[] flat = Tool.GetContrastCurve(his, 0);
            Assert.Equal(1000.0 / 4095, flat[1000], 10);

            // At contrast 1 the ends stay at 0 and 1, bin 2000 in the middle of the filled range
            // lands near 0.5, and bin 2400, 90% through it, rises above 0.85.
            double[] full = Tool.GetContrastCurve(his, 1);
            Assert.Equal(0.0, full[0]);
            Assert.Equal(1.0, full[4095]);
            Assert.Equal(0.5, full[2000], 2);
            Assert.True(full[2400] > 0.85);
        }

        [Fact]
        public void FileTypeComesFromTheExtension()
        {
            // Only the last extension counts, in any case: .jpeg and .tiff are accepted, CR2 and
            // nef give Raw, and a .pcf name or no extension gives None.
            Assert.Equal(PhotoFileType.Jpg, Tool.GetTypeByFileName("a.JPG"));
            Assert.Equal(PhotoFileType.Jpg, Tool.GetTypeByFileName(@"C:\Photos\1A2B.jpeg"));
            Assert.Equal(PhotoFileType.Tif, Tool.GetTypeByFileName("scan.tiff"));
            Assert.Equal(PhotoFileType.Raw, Tool.GetTypeByFileName(@"D:\DCIM\IMG_0001.CR2"));
            Assert.Equal(PhotoFileType.Raw, Tool.GetTypeByFileName("dsc.nef"));
            Assert.Equal(PhotoFileType.None, Tool.GetTypeByFileName("IMG_0001.CR2.pcf"));
            Assert.Equal(PhotoFileType.None, Tool.GetTypeByFileName("notes"));
        }

        [Fact]
        public void GetStringReadsAPpmHeader()
        {
            byte[] data = Encoding.ASCII.GetBytes("P6\n160 120\n255\n").Concat(new byte[] { 7, 8 }).ToArray();
            using (MemoryStream stream = new MemoryStream(data))
            {
                // Position 3 skips "P6" and its newline, so reading starts at the width.
                stream.Position = 3;
                Assert.Equal(160, Tool.ReadPpmNumber(stream));
                Assert.Equal(120, Tool.ReadPpmNumber(stream));
                Assert.Equal(255, Tool.ReadPpmNumber(stream));
                // Only the one whitespace after the number is consumed: the pixels follow.
                Assert.Equal(7, stream.ReadByte());
            }
        }

        [Fact]
        public void BaseAngleIsTheNearestQuarterTurn()
        {
            // Angles snap to the nearest multiple of 90 and wrap around: 97 gives 90, -84 gives
            // -90, 270 gives -90 and -178 gives 180.
            Assert.Equal(0, Tool.GetBaseAngle(3.5));
            Assert.Equal(90, Tool.GetBaseAngle(90));
            Assert.Equal(90, Tool.GetBaseAngle(97));
            Assert.Equal(-90, Tool.GetBaseAngle(-84));
            Assert.Equal(180, Tool.GetBaseAngle(-178));
            Assert.Equal(180, Tool.GetBaseAngle(180));
            Assert.Equal(-90, Tool.GetBaseAngle(270));
        }

        /// <summary>
        /// WriteConfigFile writes photo.ConfigInfo with WriteObject. Under Mono neither a Photo
        /// nor a serialized Preset (an AP) loads without PresentationFramework, so the history
        /// here holds the other acts and goes through WriteObject.
        /// </summary>
        [Fact]
        public void ConfigWithActsRoundTrips()
        {
            // RA and TN take values that are checked after reading back.
            CI ci = new CI { RA = -1, TN = "e" };
            ci.SetActList(new List<IAct> { new ActRotate(90), new ActCrop(0.1, 0.2, 0.5, 0.6), new ActCorrColor(false) });
            ci.AI = 2;
            // A GUID file name in the temp folder keeps runs apart, and the finally block deletes
            // the file even when an assertion fails.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pcf");
            try
            {
                Tool.WriteObject(path, ci);
                CI read = Tool.ReadObject(path) as CI;

                Assert.Equal(-1, read.RA);
                Assert.Equal("e", read.TN);
                Assert.Equal(2, read.AI);
                Assert.Equal(3, read.LA.Count);
                Preset preset = new Preset("p");
                // Replaying indices 0 through AI applies all three acts, so the preset then shows
                // the effect of each.
                for (int i = 0; i <= read.AI; i++)
                {
                    read.LA[i].Apply(preset);
                }
                Assert.Equal(90, preset.Rotate);
                Assert.Equal(0.2, preset.CropY);
                Assert.Equal(0.6, preset.CropH);
                Assert.False(preset.IsCorrection);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}

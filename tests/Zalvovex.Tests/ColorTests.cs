/*
 * Tests the colour-space conversions and the Rational type with known values. ColorTests checks
 * white points, the dark-Lab branch, the IPT round trip, Adobe RGB values outside the gamut, and
 * colour temperature. RationalTests checks parsing, exceptions and the shutter and aperture forms.
 */
using System;
using Xunit;
using Zalvovex.Core;

namespace Zalvovex.Tests
{
    public class ColorTests
    {
        [Fact]
        public void LabWhiteBecomesTheWhiteOfEachSpace()
        {
            XyzD50 d50 = new LabD50(100, 0, 0).ToXyz50();
            Assert.Equal(Xyz.D50WhitePoint.XC, d50.XC, 6);
            // L 100 gives Y = 1 exactly, with X and Z equal to the D50 white point.
            Assert.Equal(1.0, d50.YC, 6);
            Assert.Equal(Xyz.D50WhitePoint.ZC, d50.ZC, 6);

            // D50 white adapted to D65 lands on linear sRGB white within two decimals.
            LinearSrgb rgb = d50.ToXyz65().ToLinearSrgb();
            Assert.Equal(1.0, rgb.RC, 2);
            Assert.Equal(1.0, rgb.GC, 2);
            Assert.Equal(1.0, rgb.BC, 2);
            // IsValid holds for components inside the gamut, and a red of 1.01 fails it.
            Assert.True(new LinearSrgb(0.5, 1.0, 0).IsValid);
            Assert.False(new LinearSrgb(1.01, 0.5, 0.5).IsValid);
        }

        [Fact]
        public void DarkLabTakesTheLinearBranch()
        {
            // L 8 lies below 6/29 in f: Y = L / 903.3 instead of the cube.
            Assert.Equal(8 / 903.2963, new LabD50(8, 0, 0).ToXyz50().YC, 5);
            // Above the threshold Y is the cube: (50 + 16) / 116 = 66/116, and cubed this is about
            // 0.184.
            Assert.Equal(Math.Pow(66 / 116.0, 3), new LabD50(50, 0, 0).ToXyz50().YC, 6);
        }

        [Fact]
        public void IptRoundTripsAndGrayHasNoHue()
        {
            var color = new XyzD65(0.3, 0.2, 0.6);
            Ipt ipt = color.ToIpt();
            XyzD65 back = ipt.ToXyz65();
            Assert.Equal(color.XC, back.XC, 3);
            Assert.Equal(color.YC, back.YC, 3);
            Assert.Equal(color.ZC, back.ZC, 3);

            // The D65 white point maps to almost no P or T.
            Ipt gray = new XyzD65(0.9505, 1.0, 1.089).ToIpt();
            Assert.Equal(0, gray.PC, 2);
            Assert.Equal(0, gray.TC, 2);
            Assert.Equal(5.0, new Ipt(0.5, 3, 0).ChromaDistance(new Ipt(0.2, 0, 4)), 9);
        }

        [Fact]
        public void AdobeRgbOutsideTheGamutStaysNegative()
        {
            // A saturated cyan: its linear red is about -0.07.
            AdobeRgb cyan = new XyzD65(0.15, 0.3, 0.6).ToAdobeRgb();
            Assert.True(cyan.RC < 0);
            // A negative component gives 0 as an 8-bit value.
            Assert.Equal(0, cyan.R8);
            // The expected green is the linear green row applied to the XYZ, raised to the Adobe
            // RGB exponent 1/2.19921875.
            Assert.Equal(Math.Pow(-0.96924 * 0.15 + 1.87597 * 0.3 + 0.04156 * 0.6, 1 / 2.19921875), cyan.GC, 9);
        }

        [Fact]
        public void ColorTemperatureMatchesTheWhitePoint()
        {
            Xyz white = new ColorTemperature(6500).ToXyz();
            Assert.Equal(0.950, white.XC, 2);
            Assert.Equal(1.088, white.ZC, 2);
            // The D65 white point maps back to between 6500 and 6510 K.
            Assert.InRange(Xyz.D65WhitePoint.ToColorTemperature(), 6500, 6510);
            // Higher temperatures give a larger Z.
            Assert.True(new ColorTemperature(3000).ToXyz().ZC < new ColorTemperature(9000).ToXyz().ZC);
        }
    }

    public class RationalTests
    {
        [Fact]
        public void ParsesTheFirstFraction()
        {
            // Only the first fraction in the text is read, and it is kept unreduced as 28/10.
            var r = new Rational("f 28/10 mm");
            Assert.Equal(2.8, r.ToDouble(), 9);
            Assert.Equal("28/10", r.ToString());
            // Packing to a UInt64 and back gives an equal Rational.
            Assert.Equal(r, new Rational(r.ToUInt64()));
            // Fractions are not reduced, so 1/2 and 2/4 are unequal.
            Assert.NotEqual(new Rational("1/2"), new Rational("2/4"));
        }

        [Fact]
        public void RejectsDecimalsAndZeroDenominators()
        {
            Assert.Throws<FormatException>(() => new Rational("2.8"));
            Assert.Throws<DivideByZeroException>(() => new Rational("1/0"));
            // The packed value 5 also throws DivideByZeroException.
            Assert.Throws<DivideByZeroException>(() => new Rational(5UL));
        }

        [Fact]
        public void ShutterBecomesOneOverN()
        {
            // A shutter time below one second becomes 1/N. Here 1 / 0.0166 ≈ 60.2, which gives
            // 1/60.
            Assert.Equal("1/60", new Rational(0.0166f, RationalKind.Shutter).ToString());
            // A 2.5 s shutter is kept in tenths, as 25/10.
            Assert.Equal("25/10", new Rational(2.5f, RationalKind.Shutter).ToString());
            Assert.Equal("28/10", new Rational(2.8f, RationalKind.Aperture).ToString());
            // An undefined RationalKind throws ArgumentException.
            Assert.Throws<ArgumentException>(() => new Rational(1f, (RationalKind)99));
        }
    }
}

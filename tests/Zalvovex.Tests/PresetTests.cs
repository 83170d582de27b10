/*
 * Checks how a Preset changes as recorded acts are applied to it. It also checks how labels and
 * ratios are derived, how a fractional crop becomes pixels, and that the act table names real
 * Preset properties. The main test applies a history one act at a time to the leading AP's preset,
 * so each assertion sees every earlier act.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Xunit;
using Zalvovex.Core;

namespace Zalvovex.Tests
{
    public class PresetTests
    {
        [Fact]
        public void HistoryReplaysStepByStep()
        {
            // Photo.CreatePreset starts from the AP at index 0 and applies every later act up to AI.
            var rotate = new ActRotate(90);
            // The rotate act carries its own crop, which replaces the one set by the crop act just
            // before it.
            rotate.SetCrop(0.125, -1 / 6.0, 0.75, 4 / 3.0);
            var ci = new CI();
            ci.SetActList(new List<IAct>
            {
                new AP(new Preset("base")),
                new AD("Contrast", 20.4),
                new AD("Exposure", -0.75),
                new AD("Sharp", 30),
                new ActRatio(3, 2),
                new ActRatio(RatioType.R43),
                new ActCrop(0.1, 0.2, 0.5, 0.6),
                rotate,
                new ActCorrColor(false),
                new ActBalance(10.6, -4.4),
            });
            ci.AI = ci.LA.Count - 1;
            // Applying the leading AP to another preset throws, so the test takes its preset
            // through PS and applies the later acts to that object.
            Assert.Throws<ArgumentException>(() => ci.LA[0].Apply(new Preset("x")));

            Preset p = (ci.LA[0] as AP).PS;
            Assert.True(p.IsCorrection);
            Assert.Equal(50, p.UsmRadius);

            // Contrast is an int property, so 20.4 is stored as 20; Exposure is a double and keeps
            // -0.75; the Sharp key writes UsmAmount.
            ci.LA[1].Apply(p);
            Assert.Equal(20, p.Contrast);
            ci.LA[2].Apply(p);
            Assert.Equal(-0.75, p.Exposure);
            ci.LA[3].Apply(p);
            Assert.Equal(30, p.UsmAmount);

            // 3:2 switches to a custom ratio with Ratio = 3 / 2 = 1.5 and keeps the pair 3 and 2.
            ci.LA[4].Apply(p);
            Assert.Equal(RatioType.Rcustom, p.RatioStatus);
            Assert.Equal(1.5, p.Ratio);
            // Without a custom ratio the stored custom values stay.
            ci.LA[5].Apply(p);
            Assert.Equal(RatioType.R43, p.RatioStatus);
            Assert.Equal(3, p.RatioCustomA);
            Assert.Equal(2, p.RatioCustomB);
            // The ratio acts leave the crop alone, so the width is still the full 1.
            Assert.Equal(1, p.CropW);

            ci.LA[6].Apply(p);
            Assert.Equal(new[] { 0.1, 0.2, 0.5, 0.6 }, new[] { p.CropX, p.CropY, p.CropW, p.CropH });
            ci.LA[7].Apply(p);
            Assert.Equal(90, p.Rotate);
            Assert.Equal(new[] { 0.125, -1 / 6.0, 0.75, 4 / 3.0 }, new[] { p.CropX, p.CropY, p.CropW, p.CropH });

            // ActCorrColor(false) clears the flag; ActBalance rounds into int properties, 10.6 to
            // 11 and -4.4 to -4.
            ci.LA[8].Apply(p);
            Assert.False(p.IsCorrection);
            ci.LA[9].Apply(p);
            Assert.Equal(11, p.BalanceBlueYellow);
            Assert.Equal(-4, p.BalanceGreenMagenta);
        }

        [Fact]
        public void AdLabelShowsTheStoredValueInItsFormat()
        {
            // An int property stores the rounded value (12.5 rounds to even), and the label shows that value.
            var contrast = new AD("Contrast", 12.5);
            var p = new Preset("x");
            contrast.Apply(p);
            Assert.Equal(12, p.Contrast);
            Assert.Equal("12", contrast.ValueString);

            // Exposure is a double, so its label shows two decimals: 1.234 becomes 1.23.
            Assert.Equal("1.23", new AD("Exposure", 1.234).ValueString);
            Assert.Throws<KeyNotFoundException>(() => new AD("NoSuchKey", 1).Apply(p));
        }

        [Fact]
        public void RatioFollowsTheRatioType()
        {
            var p = new Preset("x");
            // With no ratio chosen Ratio is NaN; A4 gives 210 / 297, about 0.7071, 16:9 gives 9 /
            // 16 = 0.5625, and a custom 4:3 gives 4 / 3.
            Assert.True(double.IsNaN(p.Ratio));
            p.RatioStatus = RatioType.RpaperA4;
            Assert.Equal(210 / 297.0, p.Ratio, 9);
            p.RatioStatus = RatioType.R169;
            Assert.Equal(0.5625, p.Ratio);
            new ActRatio(4, 3).Apply(p);
            Assert.Equal(4 / 3.0, p.Ratio, 9);
        }

        [Fact]
        public void CropRectStaysInsideTheFractionalCrop()
        {
            // Here y is 0.25 * 400 = 100 and the height 0.5 * 400 = 200, both whole; a default
            // preset yields the whole image.
            var p = new Preset("x") { CropX = 0.125, CropY = 0.25, CropW = 0.75, CropH = 0.5 };
            // x: 125.125 rounds up to 126 and the width 750.75 - 0.875 rounds down to 749.
            Assert.Equal(new Int32Rect(126, 100, 749, 200), p.GetCropRect(1001, 400));
            Assert.Equal(new Int32Rect(0, 0, 1001, 400), new Preset("x").GetCropRect(1001, 400));
        }

        [Fact]
        public void EveryActDataEntryNamesAPresetProperty()
        {
            // Each entry with a Field must name a writable int or double Preset property, and its
            // panel, act and icon names are the key plus a fixed suffix.
            foreach (var entry in Macro.ActData.Where(e => e.Value.Field != null))
            {
                var property = typeof(Preset).GetProperty(entry.Value.Field);
                Assert.True(property != null && property.CanWrite, entry.Key);
                Assert.True(property.PropertyType == typeof(int) || property.PropertyType == typeof(double), entry.Key);
                Assert.Equal(entry.Key + "Panel", entry.Value.PanelName);
                Assert.Equal(entry.Key + "Act", entry.Value.ActName);
                Assert.Equal(entry.Key + "Icon", entry.Value.IconName);
            }
            // Key and field may differ: Sharp writes UsmAmount.
            Assert.Equal("UsmAmount", Macro.ActData["Sharp"].Field);
        }
    }
}

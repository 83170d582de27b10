/*
 * Defines serializable edit steps. Each step captures its values when constructed and writes them
 * onto a Preset in Apply. ActString gives a localized name for the step, and ValueString gives its
 * value formatted with the invariant culture. AD finds its target Preset property by reflection
 * from a key into Macro.ActData. The rotate, crop and ratio steps each overwrite all four crop
 * fields together, and AP only labels a preset.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Media.Effects;

namespace Zalvovex.Core
{
    [Serializable]
    public class AP : IAct
    {
        public Preset PS { get; set; }
        public AP(Preset value) { PS = value; }

        public string ActString { get { return Tool.GetStr("Preset"); } }
        public string ValueString
        {
            get
            {
                // A name that is a key in the application resources is shown localized through
                // Tool.GetStr; any other name is shown as it stands.
                if (!Application.Current.Resources.Contains(PS.Name))
                    return PS.Name;
                else
                    return Tool.GetStr(PS.Name);
            }
        }

        /// <summary>
        /// Always throws ArgumentException, so callers have to handle AP steps without calling
        /// Apply.
        /// </summary>
        public void Apply(Preset preset) { throw new ArgumentException("Don't apply AP"); }
    }

    [Serializable]
    public class AD : IAct
    {
        /// <summary>
        /// Key into Macro.ActData, which supplies the Preset property name, the display name and
        /// the format string for this step.
        /// </summary>
        private string KE;
        private double VA;
        /// <summary>
        /// Resolved from the key on each access rather than stored.
        /// </summary>
        public System.Reflection.PropertyInfo Field
        {
            get { return typeof(Preset).GetProperty(Macro.ActData[KE].Field); }
        }
        public AD(string key, double value) { KE = key; VA = value; }

        public string ActString { get { return Tool.GetStr(Macro.ActData[KE].ActName); } }
        public string ValueString
        {
            get
            {
                // Integer properties show the rounded value, so the format string sees 2.6 as 3.
                double value = Field.PropertyType == typeof(int) ? (int)Math.Round(VA) : VA;
                return string.Format(System.Globalization.CultureInfo.InvariantCulture, Macro.ActData[KE].Format, value);
            }
        }

        public void Apply(Preset preset)
        {
            // An int property needs an int value, so the double is rounded first; Math.Round sends
            // halves to the even neighbour, so 2.5 becomes 2 and 3.5 becomes 4.
            if (Field.PropertyType == typeof(int))
                Field.SetValue(preset, (int)Math.Round(VA), null);
            else
                Field.SetValue(preset, VA, null);
        }
    }

    [Serializable]
    public class ActRotate : IAct
    {
        private double angle, cropX, cropY, cropW, cropH;
        public ActRotate(double value) { angle = value; }
        /// <summary>
        /// Computes the crop that a quarter turn needs from the photo's width and height.
        /// </summary>
        public ActRotate(double value, Photo photo)
        {
            angle = value;

            // Angles 0 and 180 keep the full frame and return early; any angle other than 0, 90,
            // -90 or 180 throws.
            if (angle != 90 && angle != -90)
                if (angle == 0 || angle == 180)
                {
                    cropX = cropY = 0;
                    cropW = cropH = 1;
                    return;
                }
                else
                    throw new ArgumentException("Angle isn't 90 or -90");

            double w = photo.Info.Width, h = photo.Info.Height;

            // The crop is a centred rectangle of the rotated size, in fractions of the unrotated
            // size: for 4000 by 3000, x = (2000 - 1500) / 4000 = 0.125, y = (1500 - 2000) / 3000 ≈
            // -0.167, w = 0.75 and h ≈ 1.333.
            SetCrop((w / 2 - h / 2) / w, (h / 2 - w / 2) / h, h / w, w / h);
        }
        public void SetCrop(double xValue, double yValue, double wValue, double hValue)
        {
            cropX = xValue;
            cropY = yValue;
            cropW = wValue;
            cropH = hValue;
        }

        public string ActString { get { return Tool.GetStr("Rotate"); } }
        public string ValueString { get { return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F1}°", angle); } }

        public void Apply(Preset preset)
        {
            preset.Rotate = angle;
            preset.CropX = cropX;
            preset.CropY = cropY;
            preset.CropW = cropW;
            preset.CropH = cropH;
        }
    }

    [Serializable]
    public class ActCrop : IAct
    {
        private double cropX, cropY, cropW, cropH;
        public ActCrop(double cropX, double cropY, double cropW, double cropH)
        {
            this.cropX = cropX;
            this.cropY = cropY;
            this.cropW = cropW;
            this.cropH = cropH;
        }
        public string ActString { get { return Tool.GetStr("Crop"); } }
        /// <summary>
        /// Shows the kept area as a percentage of the frame: a crop of 0.5 by 0.8 shows 40%.
        /// </summary>
        public string ValueString { get { return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F0}%", cropW * cropH * 100); } }

        public void Apply(Preset preset)
        {
            preset.CropX = cropX;
            preset.CropY = cropY;
            preset.CropW = cropW;
            preset.CropH = cropH;
        }
    }

    [Serializable]
    public class ActRatio : IAct
    {
        private RatioType ratioStatus;
        private double customA, customB, cropX, cropY, cropW, cropH;
        public ActRatio(RatioType ratioStatusValue)
        {
            ratioStatus = ratioStatusValue;
            // NaN marks that no custom ratio was given, so Apply leaves the preset's custom A and
            // B untouched.
            customA = customB = double.NaN;
            cropX = cropY = 0;
            // The crop stays at the full frame until SetCrop is called.
            cropW = cropH = 1;
        }
        public ActRatio(double customAValue, double customBValue)
        {
            ratioStatus = RatioType.Rcustom;
            customA = customAValue;
            customB = customBValue;
            cropX = cropY = 0;
            cropW = cropH = 1;
        }
        public void SetCrop(double xValue, double yValue, double wValue, double hValue)
        {
            cropX = xValue;
            cropY = yValue;
            cropW = wValue;
            cropH = hValue;
        }
        public string ActString { get { return Tool.GetStr("AspectRatio"); } }
        public string ValueString { get { return RatioStatusExtensions.GetString(ratioStatus, customA, customB); } }

        public void Apply(Preset preset)
        {
            preset.RatioStatus = ratioStatus;
            // Only the custom-ratio constructor stores real numbers here, while the crop below is
            // written in every case.
            if (!double.IsNaN(customA))
            {
                preset.RatioCustomA = customA;
                preset.RatioCustomB = customB;
            }
            preset.CropX = cropX;
            preset.CropY = cropY;
            preset.CropW = cropW;
            preset.CropH = cropH;
        }
    }

    [Serializable]
    public class ActCorrColor : IAct
    {
        private bool isCorr;
        public ActCorrColor(bool value) { isCorr = value; }

        public string ActString { get { return Tool.GetStr("Correction"); } }
        public string ValueString { get { return isCorr ? Tool.GetStr("Check") : Tool.GetStr("Uncheck"); } }

        public void Apply(Preset preset) { preset.IsCorrection = isCorr; }
    }

    [Serializable]
    public class ActBalance : IAct
    {
        private double _BlueYellow, _GreenMagenta;
        public ActBalance(double blueYellow, double greenMagenta) { _BlueYellow = blueYellow; _GreenMagenta = greenMagenta; }

        public string ActString { get { return Tool.GetStr("Balance"); } }
        public string ValueString
        {
            get
            {
                return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F0}\n{1:F0}", _BlueYellow, _GreenMagenta);
            }
        }

        public void Apply(Preset preset)
        {
            // The values are stored as doubles but the preset takes integers, so each is rounded
            // with halves going to even.
            preset.BalanceBlueYellow = (int)Math.Round(_BlueYellow);
            preset.BalanceGreenMagenta = (int)Math.Round(_GreenMagenta);
        }
    }
}

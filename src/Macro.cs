using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Zalvovex.Core;

namespace Zalvovex
{
    /// <summary>
    /// Values shared by the whole program: the settings, the slider keys and the common layout values.
    /// Members whose type comes from PresentationCore or PresentationFramework are properties, so the
    /// class also loads where those assemblies are missing.
    /// </summary>
    public static class Macro
    {
        #region Edition
        /// <summary>
        /// The edition: 0 is the trial edition. There is no licence mechanism that changes it.
        /// </summary>
        public static readonly int Ver = 0;

        /// <summary>
        /// The licensed user's name; empty in the trial edition.
        /// </summary>
        public static readonly string UserName = "";

        /// <summary>
        /// The end of the trial; the About window shows the days left.
        /// </summary>
        public static readonly DateTimeOffset TryExpire = new DateTimeOffset(2027, 3, 1, 0, 0, 0, TimeSpan.Zero);
        #endregion

        #region Setup
        /// <summary>
        /// The settings file in the user's application-data folder; the main window writes Single back to
        /// it when it closes.
        /// </summary>
        public static readonly string SetupPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Zalvovex\Setup.dat";

        private static readonly Lazy<Setup> single = new Lazy<Setup>(LoadSetup);

        /// <summary>
        /// The settings, read from SetupPath on first use.
        /// </summary>
        public static Setup Single
        {
            get { return single.Value; }
        }

        /// <summary>
        /// A missing or unreadable file gives the default Setup. A Setup saved by an older version gets
        /// the current built-in presets; presets the user added are kept.
        /// </summary>
        private static Setup LoadSetup()
        {
            // The folder must exist for the file to be written back on closing.
            Directory.CreateDirectory(Path.GetDirectoryName(SetupPath));

            Setup setup = null;
            if (File.Exists(SetupPath))
            {
                try
                {
                    setup = Tool.ReadObject(SetupPath) as Setup;
                }
                catch (SerializationException)
                {
                }
                catch (IOException)
                {
                }
            }
            if (setup == null)
            {
                setup = new Setup();
            }

            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            int programVersion = version.Major * 1000 + version.Minor;
            if (setup.LastVersion < programVersion)
            {
                setup.ResetPreset(true);
                setup.LastVersion = programVersion;
            }
            return setup;
        }

        /// <summary>
        /// The unadjusted look: a Preset with the constructor's defaults.
        /// </summary>
        public static readonly Preset OriginalPreEffect = new Preset("");

        private static readonly string cachePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Zalvovex\Cache\";

        /// <summary>
        /// The folder, ending in '\', that holds one cache folder per photo folder; created when missing.
        /// </summary>
        public static string CachePath
        {
            get
            {
                Directory.CreateDirectory(cachePath);
                return cachePath;
            }
        }
        #endregion

        /// <summary>
        /// One entry per slider key (BoxSlider.KeyName): the Preset property the slider sets, the string keys
        /// of its label and of its history name, the bitmap key of its thumb and the value's format.
        /// "Sharp" is the plain sharpening amount and sets UsmAmount like the detailed "UsmAmount" slider.
        /// </summary>
        public static readonly IDictionary<string, ActFormat> ActData = new Dictionary<string, ActFormat>
        {
            { "Exposure", new ActFormat("Exposure", "ExposurePanel", "ExposureAct", "ExposureIcon", "{0:F2}") },
            { "Black", new ActFormat("Black", "BlackPanel", "BlackAct", "BlackIcon", "{0:F0}") },
            { "Brightness", new ActFormat("Brightness", "BrightnessPanel", "BrightnessAct", "BrightnessIcon", "{0:F0}") },
            { "Contrast", new ActFormat("Contrast", "ContrastPanel", "ContrastAct", "ContrastIcon", "{0:F0}") },
            { "Highlight", new ActFormat("Highlight", "HighlightPanel", "HighlightAct", "HighlightIcon", "{0:F0}") },
            { "Light", new ActFormat("Light", "LightPanel", "LightAct", "LightIcon", "{0:F0}") },
            { "Dark", new ActFormat("Dark", "DarkPanel", "DarkAct", "DarkIcon", "{0:F0}") },
            { "Shadow", new ActFormat("Shadow", "ShadowPanel", "ShadowAct", "ShadowIcon", "{0:F0}") },
            { "ColorTemp", new ActFormat("ColorTemp", "ColorTempPanel", "ColorTempAct", "ColorTempIcon", "{0:F0}") },
            { "Saturation", new ActFormat("Saturation", "SaturationPanel", "SaturationAct", "SaturationIcon", "{0:F0}") },
            { "BalanceGreenMagenta", new ActFormat("BalanceGreenMagenta", "BalanceGreenMagentaPanel", "BalanceGreenMagentaAct", "BalanceGreenMagentaIcon", "{0:F0}") },
            { "BalanceBlueYellow", new ActFormat("BalanceBlueYellow", "BalanceBlueYellowPanel", "BalanceBlueYellowAct", "BalanceBlueYellowIcon", "{0:F0}") },
            { "StyleLevel", new ActFormat("StyleLevel", "StyleLevelPanel", "StyleLevelAct", "StyleLevelIcon", "{0:F0}") },
            { "Sharp", new ActFormat("UsmAmount", "SharpPanel", "SharpAct", "SharpIcon", "{0:F0}") },
            { "Clarity", new ActFormat("Clarity", "ClarityPanel", "ClarityAct", "ClarityIcon", "{0:F0}") },
            { "Dehaze", new ActFormat("Dehaze", "DehazePanel", "DehazeAct", "DehazeIcon", "{0:F0}") },
            { "Denoise", new ActFormat("Denoise", "DenoisePanel", "DenoiseAct", "DenoiseIcon", "{0:F0}") },
            { "UsmAmount", new ActFormat("UsmAmount", "UsmAmountPanel", "UsmAmountAct", "UsmAmountIcon", "{0:F0}") },
            { "UsmRadius", new ActFormat("UsmRadius", "UsmRadiusPanel", "UsmRadiusAct", "UsmRadiusIcon", "{0:F0}") },
            { "UsmThreshold", new ActFormat("UsmThreshold", "UsmThresholdPanel", "UsmThresholdAct", "UsmThresholdIcon", "{0:F0}") },
            { "BlurStrength", new ActFormat("BlurStrength", "BlurStrengthPanel", "BlurStrengthAct", "BlurStrengthIcon", "{0:F0}") },
            { "BlurDetail", new ActFormat("BlurDetail", "BlurDetailPanel", "BlurDetailAct", "BlurDetailIcon", "{0:F0}") },
            { "CARedCyan", new ActFormat("CARedCyan", "CARedCyanPanel", "CARedCyanAct", "CARedCyanIcon", "{0:F2}") },
            { "CAGreenPink", new ActFormat("CAGreenPink", "CAGreenPinkPanel", "CAGreenPinkAct", "CAGreenPinkIcon", "{0:F2}") },
            { "CABlueYellow", new ActFormat("CABlueYellow", "CABlueYellowPanel", "CABlueYellowAct", "CABlueYellowIcon", "{0:F2}") },
            { "DarkStrength", new ActFormat("DarkStrength", "DarkStrengthPanel", "DarkStrengthAct", "DarkStrengthIcon", "{0:F0}") },
            { "DarkCenter", new ActFormat("DarkCenter", "DarkCenterPanel", "DarkCenterAct", "DarkCenterIcon", "{0:F0}") },
            { "Saddle", new ActFormat("Saddle", "SaddlePanel", "SaddleAct", "SaddleIcon", "{0:F0}") },
            { "VerTrapezia", new ActFormat("VerTrapezia", "VerTrapeziaPanel", "VerTrapeziaAct", "VerTrapeziaIcon", "{0:F0}") },
            { "HorTrapezia", new ActFormat("HorTrapezia", "HorTrapeziaPanel", "HorTrapeziaAct", "HorTrapeziaIcon", "{0:F0}") },
            { "Rotate", new ActFormat("Rotate", "RotatePanel", "RotateAct", "RotateIcon", "{0:F1}°") },
            { "LuminanceBlue", new ActFormat("LuminanceBlue", "LuminanceBluePanel", "LuminanceBlueAct", "LuminanceBlueIcon", "{0:F0}") },
            { "LuminanceGreen", new ActFormat("LuminanceGreen", "LuminanceGreenPanel", "LuminanceGreenAct", "LuminanceGreenIcon", "{0:F0}") },
            { "LuminanceYellow", new ActFormat("LuminanceYellow", "LuminanceYellowPanel", "LuminanceYellowAct", "LuminanceYellowIcon", "{0:F0}") },
            { "LuminanceMagenta", new ActFormat("LuminanceMagenta", "LuminanceMagentaPanel", "LuminanceMagentaAct", "LuminanceMagentaIcon", "{0:F0}") },
            { "SaturationShadow", new ActFormat("SaturationShadow", "SaturationShadowPanel", "SaturationShadowAct", "SaturationShadowIcon", "{0:F0}") },
            { "SaturationDark", new ActFormat("SaturationDark", "SaturationDarkPanel", "SaturationDarkAct", "SaturationDarkIcon", "{0:F0}") },
            { "SaturationLight", new ActFormat("SaturationLight", "SaturationLightPanel", "SaturationLightAct", "SaturationLightIcon", "{0:F0}") },
            { "SaturationHighlight", new ActFormat("SaturationHighlight", "SaturationHighlightPanel", "SaturationHighlightAct", "SaturationHighlightIcon", "{0:F0}") },
            { "SaturationBlue", new ActFormat("SaturationBlue", "SaturationBluePanel", "SaturationBlueAct", "SaturationBlueIcon", "{0:F0}") },
            { "SaturationGreen", new ActFormat("SaturationGreen", "SaturationGreenPanel", "SaturationGreenAct", "SaturationGreenIcon", "{0:F0}") },
            { "SaturationYellow", new ActFormat("SaturationYellow", "SaturationYellowPanel", "SaturationYellowAct", "SaturationYellowIcon", "{0:F0}") },
            { "SaturationMagenta", new ActFormat("SaturationMagenta", "SaturationMagentaPanel", "SaturationMagentaAct", "SaturationMagentaIcon", "{0:F0}") },
            { "GreenMagentaShadow", new ActFormat("GreenMagentaShadow", "GreenMagentaShadowPanel", "GreenMagentaShadowAct", "GreenMagentaShadowIcon", "{0:F0}") },
            { "GreenMagentaDark", new ActFormat("GreenMagentaDark", "GreenMagentaDarkPanel", "GreenMagentaDarkAct", "GreenMagentaDarkIcon", "{0:F0}") },
            { "GreenMagentaLight", new ActFormat("GreenMagentaLight", "GreenMagentaLightPanel", "GreenMagentaLightAct", "GreenMagentaLightIcon", "{0:F0}") },
            { "GreenMagentaHighlight", new ActFormat("GreenMagentaHighlight", "GreenMagentaHighlightPanel", "GreenMagentaHighlightAct", "GreenMagentaHighlightIcon", "{0:F0}") },
            { "GreenMagentaBlue", new ActFormat("GreenMagentaBlue", "GreenMagentaBluePanel", "GreenMagentaBlueAct", "GreenMagentaBlueIcon", "{0:F0}") },
            { "GreenMagentaGreen", new ActFormat("GreenMagentaGreen", "GreenMagentaGreenPanel", "GreenMagentaGreenAct", "GreenMagentaGreenIcon", "{0:F0}") },
            { "GreenMagentaYellow", new ActFormat("GreenMagentaYellow", "GreenMagentaYellowPanel", "GreenMagentaYellowAct", "GreenMagentaYellowIcon", "{0:F0}") },
            { "GreenMagentaMagenta", new ActFormat("GreenMagentaMagenta", "GreenMagentaMagentaPanel", "GreenMagentaMagentaAct", "GreenMagentaMagentaIcon", "{0:F0}") },
            { "BlueYellowShadow", new ActFormat("BlueYellowShadow", "BlueYellowShadowPanel", "BlueYellowShadowAct", "BlueYellowShadowIcon", "{0:F0}") },
            { "BlueYellowDark", new ActFormat("BlueYellowDark", "BlueYellowDarkPanel", "BlueYellowDarkAct", "BlueYellowDarkIcon", "{0:F0}") },
            { "BlueYellowLight", new ActFormat("BlueYellowLight", "BlueYellowLightPanel", "BlueYellowLightAct", "BlueYellowLightIcon", "{0:F0}") },
            { "BlueYellowHighlight", new ActFormat("BlueYellowHighlight", "BlueYellowHighlightPanel", "BlueYellowHighlightAct", "BlueYellowHighlightIcon", "{0:F0}") },
            { "BlueYellowBlue", new ActFormat("BlueYellowBlue", "BlueYellowBluePanel", "BlueYellowBlueAct", "BlueYellowBlueIcon", "{0:F0}") },
            { "BlueYellowGreen", new ActFormat("BlueYellowGreen", "BlueYellowGreenPanel", "BlueYellowGreenAct", "BlueYellowGreenIcon", "{0:F0}") },
            { "BlueYellowYellow", new ActFormat("BlueYellowYellow", "BlueYellowYellowPanel", "BlueYellowYellowAct", "BlueYellowYellowIcon", "{0:F0}") },
            { "BlueYellowMagenta", new ActFormat("BlueYellowMagenta", "BlueYellowMagentaPanel", "BlueYellowMagentaAct", "BlueYellowMagentaIcon", "{0:F0}") },
            // Sliders of the export and batch windows: only the thumb, no Preset property, label or history name.
            { "CompressLevel", new ActFormat(null, null, null, "CompressLevelIcon", null) },
            { "MaxCacheNumber", new ActFormat(null, null, null, "MaxCacheNumberIcon", null) },
        };

        #region Layout
        /// <summary>
        /// Unbounded size for Measure.
        /// </summary>
        public static readonly Size MaxSize = new Size(double.PositiveInfinity, double.PositiveInfinity);

        /// <summary>
        /// One device pixel in logical units.
        /// </summary>
        public static double Pixel1
        {
            get { return Tool.GetLogicSize(1); }
        }

        public static double Pixel2
        {
            get { return Tool.GetLogicSize(2); }
        }

        public static double Pixel3
        {
            get { return Tool.GetLogicSize(3); }
        }

        /// <summary>
        /// Width of a photo card; the thumbnails are made 128 pixels.
        /// </summary>
        public const int ThumbnailWidth = 128;

        public static Thickness Thickness0
        {
            get { return new Thickness(0); }
        }

        public static Thickness ThumbnailMargin
        {
            get { return new Thickness(6); }
        }

        /// <summary>
        /// Margin of a group headed by its target photo.
        /// </summary>
        public static Thickness GroupMargin
        {
            get { return new Thickness(6, 12, 6, 6); }
        }

        /// <summary>
        /// Margin of the group without a target photo.
        /// </summary>
        public static Thickness GroupMarginNone
        {
            get { return new Thickness(6, 0, 6, 6); }
        }

        /// <summary>
        /// Background of a card's text box while it is edited.
        /// </summary>
        public static Brush TextBoxEditingBrush
        {
            get { return Brushes.White; }
        }
        #endregion

        #region Effects
        /// <summary>
        /// The hover shadow of a card.
        /// </summary>
        public static Effect Shadow
        {
            get { return new DropShadowEffect { BlurRadius = 6, ShadowDepth = 2, Opacity = 0.6 }; }
        }

        /// <summary>
        /// The glow of the selected card.
        /// </summary>
        public static Effect WhiteEffect
        {
            get { return new DropShadowEffect { Color = Colors.White, BlurRadius = 12, ShadowDepth = 0, Opacity = 1 }; }
        }

        /// <summary>
        /// The shadow of the photos shown in the batch window.
        /// </summary>
        public static Effect LastDirectoryShadowEffect
        {
            get { return new DropShadowEffect { BlurRadius = 4, ShadowDepth = 2, Opacity = 0.5 }; }
        }
        #endregion

        #region Bundled photos
        /// <summary>
        /// Texts drawn over the bundled help photos, by file name. The help photos are not part of this
        /// program, so the table is empty.
        /// </summary>
        public static IDictionary<string, HelpText[]> HelpData
        {
            get { return new Dictionary<string, HelpText[]>(); }
        }

        /// <summary>
        /// Camera model of each bundled help photo, by file name; empty.
        /// </summary>
        public static readonly IDictionary<string, string> ModelData = new Dictionary<string, string>();

        /// <summary>
        /// Capture time of each bundled help photo, by file name; empty.
        /// </summary>
        public static readonly IDictionary<string, DateTimeOffset> DateTimeOffsetData = new Dictionary<string, DateTimeOffset>();
        #endregion
    }
}

/*
 * Wraps one image file, its camera metadata (Info) and its edit history (ConfigInfo), and turns
 * them into rendered output. CreatePreset replays the history into a single Preset. GetRgb2Lms
 * builds the colour matrix that rendering needs for the file's colour space and a temperature
 * offset. GetEffect renders in one of two ways: through the native DllProxy surface, which reuses
 * static image caches keyed by a geometry hash, or through a freshly decoded FloatImage that
 * yields a bitmap or a luminance histogram. FillInfo decodes once, derives auto temperature,
 * black, exposure and brightness, and may set the chart matrix. RawRgb and RawRgbFloat are plain
 * colour triples compared component by component.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Collections.Generic;

namespace Zalvovex.Core {
    /// <summary>
    /// One photo on disk, identified by path, size and write time, with everything needed to render
    /// it under a Preset.
    /// </summary>
    public class Photo
    {
        ///photo information
        public CI ConfigInfo { get; set; }
        /// <summary>
        /// Filled by a constructor with path, size, write time, dimensions and thumbnail; FillInfo
        /// adds the colour profile and the auto-derived values.
        /// </summary>
        public CameraInfo Info { get; set; }
        /// <summary>
        /// Set only by FillInfo's chart search, and left null when the search finds nothing.
        /// </summary>
        public Target Target { get; set; }

        /// <summary>
        /// A 3x9 matrix indexed [0..2, 0..8]; GetRgb2Lms reads it only when isCorr is true, and
        /// GetEffect treats null as "no correction" whatever the preset asks for.
        /// </summary>
        private double[,] _CA;

        public void SetCat(double[,] val)
        {
            // Stores the caller's array itself, so later changes the caller makes to it are seen
            // here.
            _CA = val;
        }
        public double[,] GetCat()
        {
            // Returns the stored array itself, not a copy, and may return null.
            return _CA;
        }

        //data. Mainly, we need three images of different size, thumbnail, screen image, and raw one.
        //raw image'll load in gpu memory for speeding in all operations.Then we need a image for screen and a thumbnail image

        #region screen image, icon/thumbnail and some caution
        public override int GetHashCode()
        {
            // Mixes path, file length and last write time with multiplier 33 in unchecked int
            // arithmetic, so the result changes when the file is rewritten even if the path stays
            // the same.
            return ((Info.FullName.GetHashCode() * 33 + Info.Length.GetHashCode()) * 33 + Info.LastWriteTimeUtc.GetHashCode());
        }
        public string NameString
        {
            get
            {
                return Info.FullName;
            }
        }
        #endregion

        /// <summary>
        /// Rebuilds the current preset by replaying the history list up to the active index.
        /// </summary>
        public Preset CreatePreset()
        {
            // A photo with no history renders with a clone of the application default preset.
            if (ConfigInfo.LA == null)
            {
                return Macro.Single.DefaultPreset.Clone(this);
            }
            // Entry 0 is always an AP, because AddAct seeds every new list with one, and it gives
            // the starting preset.
            Preset pres = (ConfigInfo.LA[0] as AP).PS.Clone(this);
            // Replays entries 1..AI inclusive; entries after AI are a redo tail and are ignored.
            // Example: LA = [AP0, X, AP1, Y] and AI = 2 gives a clone of AP0, then X applied, then
            // a switch to AP1; Y is never applied.
            for (int i = 1; i <= ConfigInfo.AI; i++)
            {
                IAct a = ConfigInfo.LA[i];
                AP pa = a as AP;
                // An AP entry replaces the whole preset, but the ratio, rotation and crop from
                // before it are carried over, so a preset switch doesn't undo geometry edits.
                if (pa != null)
                {
                    RatioType rt = pres.RatioStatus;
                    double r = pres.Rotate;
                    double x = pres.CropX;
                    double y = pres.CropY;
                    double w = pres.CropW;
                    double h = pres.CropH;
                    pres = pa.PS.Clone(this);
                    pres.RatioStatus = rt;
                    pres.Rotate = r;
                    pres.CropX = x;
                    pres.CropY = y;
                    pres.CropW = w;
                    pres.CropH = h;
                }
                else a.Apply(pres);
            }
            return pres;
        }
        /// <summary>
        /// Returns a row-major colour matrix: 9 values when isCorr is false, and 36 when it is
        /// true, where the extra 27 come from _CA.
        /// </summary>
        public double[] GetRgb2Lms(bool isCorr, double tempOffset)
        {
            double[] t;
            // With a zero offset, t is the identity, so no temperature adaptation is applied.
            if (tempOffset == 0)
            {
                t = new[]{	1.0, 0.0, 0.0,
							0.0, 1.0, 0.0,
							0.0, 0.0, 1.0};
            }
            else
            {
                // The offset is added to 6503, so an offset of -1000 asks Tool for the matrix at
                // 5503.
                double temp = 6503 + tempOffset;
                t = Tool.GetBradfordMatrix(temp);
            }
            double[] matrix;
            // Correction mode needs _CA to be non-null and at least 3x9; GetEffect ensures the
            // first condition before passing isCorr as true.
            if (isCorr)
            {
                double[] x0 = new[]{	0.4002, 0.7075,-0.0807,
									-0.2280, 1.1500, 0.0612,
									 0.0000, 0.0000,  0.9184};
                double[] x1 = Tool.Matrix33Mul33(x0, t);
                // Layout is the 9 combined values, then for each column j of _CA its three rows at
                // index 9 + 3j + k. For example, _CA[1, 2] lands at 9 + 6 + 1 = 16.
                matrix = new double[36];
                for (int i = 0; i < 9; i++)
                {
                    matrix[i] = x1[i];
                }
                matrix[9] = _CA[0, 0]; matrix[10] = _CA[1, 0];	matrix[11] = _CA[2, 0];
                matrix[12] = _CA[0, 1]; matrix[13] = _CA[1, 1];	matrix[14] = _CA[2, 1];
                matrix[15] = _CA[0, 2]; matrix[16] = _CA[1, 2];	matrix[17] = _CA[2, 2];
                matrix[18] = _CA[0, 3]; matrix[19] = _CA[1, 3];	matrix[20] = _CA[2, 3];
                matrix[21] = _CA[0, 4]; matrix[22] = _CA[1, 4];	matrix[23] = _CA[2, 4];
                matrix[24] = _CA[0, 5]; matrix[25] = _CA[1, 5];	matrix[26] = _CA[2, 5];
                matrix[27] = _CA[0, 6]; matrix[28] = _CA[1, 6];	matrix[29] = _CA[2, 6];
                matrix[30] = _CA[0, 7]; matrix[31] = _CA[1, 7];	matrix[32] = _CA[2, 7];
                matrix[33] = _CA[0, 8]; matrix[34] = _CA[1, 8];	matrix[35] = _CA[2, 8];
            }
            else
            {
                // Element 4 is overwritten on the next line with a value from Tool before the
                // product is formed; the profile branches below use this product, except the Raw
                // branch.
                double[] matrix1 = new[]{	0.4002, 0.7075,-0.0807,
								-0.2280, 0.0000, 0.0612,
								 0.0000, 0.0000,  0.9184};
                matrix1[4] = Tool.GetSaftFloat(1);
                double[] rgb2lmsMatrix_t = Tool.Matrix33Mul33(matrix1, t);


                // The branch taken depends on the file's colour space, which FillInfo sets with
                // Tool.GetColorSpace.
                ColorSpace cs = this.Info.Profiles;
                switch (cs)
                {
                    // Raw data gets its own base matrix, with element 8 taken from Tool, and is
                    // then combined with the camera multipliers from Info, converted to doubles.
                    case ColorSpace.Raw:
                        double[] rgb2lmsMatrix = new[]{	0.4002, 0.7075,-0.0807,
										-0.2280, 1.1500, 0.0612,
										 0.0000, 0.0000,  0.0000};
                        rgb2lmsMatrix[8] = Tool.GetSaftFloat(11);
                        double[] x0 = Tool.Matrix33Mul33(rgb2lmsMatrix, t);
                        double[] rc_inv = Tool.FloatMatrix2DoubleMatrix(Info.GetCamMul());
                        matrix = Tool.Matrix33Mul33(x0, rc_inv);
                        break;
                    case ColorSpace.AdobeRgb:
                        double[] x1 = new[]{0.57667 ,  0.18556,  0.18823,
										0.29734 , 0.62736,  0.07529,
										0.02703 ,  0.07069,  0.99134};
                        matrix = Tool.Matrix33Mul33(rgb2lmsMatrix_t, x1);
                        break;
                    case ColorSpace.ProRgb:
                        double[] x2 = new[]{ 0.9556 , -0.023 ,  0.0632 ,
										-0.0283 ,  1.0099,  0.021 ,
										0.0123 , -0.0205,  1.3299};
                        double[] x3 = Tool.Matrix33Mul33(rgb2lmsMatrix_t, x2);
                        double[] x4 = new[]{0.7977 ,  0.1352 , 0.0313,
										0.2880  , 0.7119 , 0.0001,
										0.0    ,   0.0   , 0.8249};
                        matrix = Tool.Matrix33Mul33(x3, x4);
                        break;
                    case ColorSpace.Gray8:
                        // Any call with isCorr false throws for a Gray8 photo, including the auto
                        // temperature search in FillInfo.
                        throw new FormatException("Don't get gray image RGB2LMS");
                    // Any colour space not listed falls through to the sRGB branch.
                    default:          // sRGB
                    case ColorSpace.Srgb:
                        double[] rgb2xyz1 = new[]{0.4124 , 0.3576, 0.1805,
										0.2126,  0.7152, 0.0722,
										0.0193,  0.1192, 0.9505};
                        matrix = Tool.Matrix33Mul33(rgb2lmsMatrix_t, rgb2xyz1);
                        break;
                }
            }
            return matrix;
        }
        /// <summary>
        /// These caches are static, so they are shared by every Photo. ClearCacheImage must be
        /// called whenever the source photo changes outside the surface-key check; it also resets
        /// that key, so the next surface render decodes again.
        /// </summary>
        static FloatImage lastFullSizeImage = null;
        static FloatImage lastFitImage = null;
        static FloatImage lastResizeImage = null;
        /// <summary>
        /// Setting the key to int.MinValue makes the next Surface render compute a different key,
        /// so it decodes and resizes again.
        /// </summary>
        public static void ClearCacheImage()
        {
            lastResizeImage = null;
            lastFullSizeImage = null;
            lastFitImage = null;
            DllProxy.CurSurfaceKey = int.MinValue;
        }
        /// <summary>
        /// Returns a FloatImage, the native Surface, a frozen BitmapSource or an int[] histogram,
        /// depending on objectType.
        /// </summary>
        public object GetEffect(PhotoObjectType objectType, //FloatImage, BitmapSource, int[] LumHistogram
            Preset preset, //processing parameters
            bool isFit, // or fill, is fit , take a width k, is fill , take a width k
            TargetSize targetRect,
            double surfaceRotate, //0 degree
            int maskType,
            double maskStart, //[0 max] =0
            double maskEnd, //[0 max] = max
            ColorSpace outputColorSpace,
            bool isBit8)
        {
            // Correction is used only when the preset asks for it and a chart matrix exists.
            bool isCorr = preset.IsCorrection && _CA!=null;
            switch (objectType)
            {
                case PhotoObjectType.FloatImage:
                    // Reuses the full-size image decoded by an earlier Surface request and crops
                    // and resizes it with the given geometry.
                    return lastFullSizeImage.Resize(preset.CARedCyan, preset.CAGreenPink, preset.CABlueYellow, targetRect.XP, targetRect.YP, targetRect.Width, targetRect.Height, targetRect.Scale, surfaceRotate,
                        preset.VerTrapeziaParameter, preset.HorTrapeziaParameter, preset.SaddleParameter, preset.DarkStrengthParameter, preset.DarkCenterParameter);
                case PhotoObjectType.Surface:
                    // The key covers only what changes the resized source image: path, the three
                    // CA values, target rectangle, scale, rotation, trapezia, saddle and the two
                    // Dark parameters. Tonal and colour parameters go to DllProxy.GetEffect on
                    // every call, so changing them never forces a new decode.
                    int surfaceKey = (((((((((((((Info.FullName.GetHashCode() * 33 + preset.CARedCyan.GetHashCode()) * 33 +
                        preset.CAGreenPink.GetHashCode()) * 33 +
                        preset.CABlueYellow.GetHashCode()) * 33 +
                        targetRect.XP) * 33 +
                        targetRect.YP) * 33 +
                        targetRect.Width) * 33 +
                        targetRect.Height) * 33 +
                        targetRect.Scale.GetHashCode()) * 33 +
                        surfaceRotate.GetHashCode()) * 33 + 
						preset.VerTrapeziaParameter.GetHashCode()) * 33
						+ preset.HorTrapeziaParameter.GetHashCode()) * 33
						+ preset.SaddleParameter.GetHashCode()) * 33
						+ preset.DarkStrengthParameter.GetHashCode()) * 33
						+ preset.DarkCenterParameter.GetHashCode();
                    bool isChanged = false;
                    // When the geometry changes, the file is decoded again and both caches are
                    // replaced; in fit mode the result also becomes the reference image used for
                    // dehaze in fill mode.
                    if (DllProxy.CurSurfaceKey != surfaceKey)
                    {
                        lastFullSizeImage = FloatImage.Create(Info, false, false);
                        lastResizeImage = lastFullSizeImage.Resize(preset.CARedCyan, preset.CAGreenPink, preset.CABlueYellow, targetRect.XP, targetRect.YP, targetRect.Width, targetRect.Height, targetRect.Scale, surfaceRotate,
                            preset.VerTrapeziaParameter, preset.HorTrapeziaParameter, preset.SaddleParameter, preset.DarkStrengthParameter, preset.DarkCenterParameter);
                        isChanged = true;
                        if (isFit) lastFitImage = lastResizeImage;
                    }
                    // A depth map is computed at most once per cached resize, because IsFillDepth
                    // stays true until the key changes.
                    if (preset.Dehaze > 0 && !lastResizeImage.IsFillDepth)
                    {
                        double atmosphere = double.NaN;
                        // In fill mode, the depth and atmosphere of the fit image are computed
                        // first and reused, so a zoomed view uses the same atmosphere value as the
                        // whole-picture view; fit mode passes NaN.
                        if (!isFit)
                        {
                            if (!lastFitImage.IsFillDepth)
                                lastFitImage.FillDepth(double.NaN, 1.0f);
                            atmosphere = lastFitImage.Atmosphere;
                        }
                        // Scales blur to the output size. For example, a width of 1000 at scale 2
                        // on a 4000 pixel wide photo gives 0.5.
                        double blurRadius = targetRect.Width * targetRect.Scale / Info.Width;
                        lastResizeImage.FillDepth(atmosphere, blurRadius);
                        isChanged = true;
                    }
                    // The native source is uploaded again only after a new decode or a new depth
                    // map, and the key is stored only after that upload.
                    if (isChanged)
                    {
                        DllProxy.SetEffectSource(lastResizeImage, isFit);
                        DllProxy.CurSurfaceKey = surfaceKey;
                    }
                    int catkey = 0;
                    double[] cat = null;
                    // Without a preset cat, the native call receives null and a key of 0.
                    if (preset.HasCat)
                    {
                        cat = new double[9 * 3];
                        var presetCat = preset.GetCat();
                        for (int type = 0; type < 3; type++)
                        {
                            for (int ji = 0; ji < 9; ji++)
                            {
                                // Interleaves the 3x9 preset matrix the same way GetRgb2Lms lays
                                // out _CA: element [type, ji] goes to ji*3 + type.
                                cat[ji * 3 + type] = presetCat[type, ji];
                            }
                        }
                        catkey = Tool.DoubleHash(cat);
                    }
                    // The matrix is sent together with its hash from Tool.DoubleHash.
                    double[] rgb2lms = GetRgb2Lms(isCorr, preset.ColorTemp);
                    DllProxy.GetEffect(
                        preset.DenoiseParameter,
                        lastResizeImage.IsFillDepth ? preset.Dehazeparameter : 0,
                        lastResizeImage.Atmosphere,
                        preset.BlackParameter,
                        preset.ExposureScale,
                        isCorr,
                        rgb2lms, Tool.DoubleHash(rgb2lms), preset.HasCat,
                        cat,
                        preset.StyleLevelParameter,
                        catkey,
                        preset.GetBlurRadius(Info.Width, Info.Height, targetRect.Scale),
                        preset.BlurDetailParameter,
                        preset.UsmAmountParameter,
                        preset.GetPhotoUsmRadius(Info.Width, Info.Height, targetRect.Scale),
                        preset.UsmThresholdParameter,
                        preset.ClarityParameter,
                        Preset.GetClarityRadius(Info.Width, Info.Height, targetRect.Scale),
                        preset.SaturationParameter,
                        preset.SaturationHighlightParameter,
                        preset.SaturationLightParameter,
                        preset.SaturationDarkParameter,
                        preset.SaturationShadowParameter,
                        preset.SaturationGreenParameter,
                        preset.SaturationMagentaParameter,
                        preset.SaturationBlueParameter,
                        preset.SaturationYellowParameter,
                        preset.BalanceGreenMagentaParameter,
                        preset.BalanceBlueYellowParameter,
                        preset.BrightnessParameter,
                        preset.HighlightParameter,
                        preset.LightParameter,
                        preset.DarkParameter, preset.ShadowParameter,
                        preset.LuminanceGreenParameter, preset.LuminanceMagentaParameter,
                        preset.LuminanceBlueParameter, preset.LuminanceYellowParameter,
                        preset.GreenMagentaHighlightParameter, preset.BlueYellowHighlightParameter,
                        preset.GreenMagentaLightParameter, preset.BlueYellowLightParameter,
                        preset.GreenMagentaDarkParameter, preset.BlueYellowDarkParameter,
                        preset.GreenMagentaShadowParameter, preset.BlueYellowShadowParameter,
                        preset.GreenMagentaGreenParameter, preset.BlueYellowGreenParameter,
                        preset.GreenMagentaMagentaParameter, preset.BlueYellowMagentaParameter,
                        preset.GreenMagentaBlueParameter, preset.BlueYellowBlueParameter,
                        preset.GreenMagentaYellowParameter, preset.BlueYellowYellowParameter,
                        preset.ContrastParameter,
                        maskType, maskStart, maskEnd);

                    // Returns the shared native surface object, not a copy.
                    return DllProxy.Surface;
                case PhotoObjectType.BitmapSource:
                case PhotoObjectType.LumHis:
                default:
                    // Bitmap and histogram requests decode their own image and leave the static
                    // caches and the surface key untouched.
                    FloatImage img = FloatImage.Create(Info, false, false);
                    FloatImage img2 = img.Resize(preset.CARedCyan, preset.CAGreenPink,
                        preset.CABlueYellow, targetRect.XP, targetRect.YP,
                        targetRect.Width, targetRect.Height, targetRect.Scale,
                        surfaceRotate,
                        preset.VerTrapeziaParameter, preset.HorTrapeziaParameter, preset.SaddleParameter,
                        preset.DarkStrengthParameter, preset.DarkCenterParameter);
                    img = null;
                    double contrast;
                    int[] lumhis;
                    // A bitmap uses the preset contrast and no histogram. A histogram request
                    // passes contrast 0 and a 4096-bin array that is handed to img2.GetEffect and
                    // returned afterwards.
                    if (objectType == PhotoObjectType.BitmapSource)
                    {
                        contrast = preset.ContrastParameter;
                        lumhis = null;
                    }
                    else
                    {
                        contrast = 0;
                        lumhis = new int[4096];
                    }
                    // Unlike the Surface path, the atmosphere is always estimated from this image
                    // itself (NaN) with blur 1.
                    if (preset.Dehaze > 0)
                    {
                        img2.FillDepth(double.NaN, 1.0f);
                    }
                    double[] rgb2lms2 = GetRgb2Lms(isCorr, preset.ColorTemp);
                    BitmapSource result = img2.GetEffect(
                        preset.DenoiseParameter,
                        preset.Dehazeparameter,
                        preset.BlackParameter,
                        preset.ExposureScale,
                        isCorr,
                        _CA,
                        rgb2lms2,
                        preset.GetCat(),
                        preset.GetBlurRadius(Info.Width, Info.Height, targetRect.Scale),
                        preset.BlurDetailParameter,
                        preset.UsmAmountParameter,
                        preset.GetPhotoUsmRadius(Info.Width, Info.Height, targetRect.Scale),
                        preset.UsmThresholdParameter,
                        preset.ClarityParameter,
                        Preset.GetClarityRadius(Info.Width, Info.Height, targetRect.Scale),
                        preset.SaturationParameter,
                        preset.SaturationHighlightParameter,
                        preset.SaturationLightParameter,
                        preset.SaturationDarkParameter,
                        preset.SaturationShadowParameter,
                        preset.SaturationGreenParameter,
                        preset.SaturationMagentaParameter,
                        preset.SaturationBlueParameter,
                        preset.SaturationYellowParameter,
                        preset.BalanceGreenMagentaParameter,
                        preset.BalanceBlueYellowParameter,
                        preset.BrightnessParameter,
                        preset.GreenMagentaHighlightParameter, preset.GreenMagentaLightParameter,
                        preset.GreenMagentaDarkParameter, preset.GreenMagentaShadowParameter,
                        preset.BlueYellowHighlightParameter, preset.BlueYellowLightParameter,
                        preset.BlueYellowDarkParameter, preset.BlueYellowShadowParameter,
                        preset.GreenMagentaGreenParameter, preset.GreenMagentaMagentaParameter,
                        preset.GreenMagentaBlueParameter, preset.GreenMagentaYellowParameter,
                        preset.BlueYellowGreenParameter, preset.BlueYellowMagentaParameter,
                        preset.BlueYellowBlueParameter, preset.BlueYellowYellowParameter,
                        preset.HighlightParameter, preset.LightParameter, preset.DarkParameter,
                        preset.ShadowParameter,
                        preset.LuminanceGreenParameter, preset.LuminanceMagentaParameter,
                        preset.LuminanceBlueParameter, preset.LuminanceYellowParameter,
                        contrast,
                        lumhis,
                        outputColorSpace,
                        isBit8
                        );
                    if (objectType == PhotoObjectType.BitmapSource)
                    {
                        // Freezing makes the WPF bitmap read-only, so it can be handed to other
                        // threads.
                        result.Freeze();
                        return result;
                    }
                    else return lumhis;
            }
        }


        /// <summary>
        /// Builds a photo from metadata that is already known, with empty history; no file is read
        /// here.
        /// </summary>
        public Photo(CameraInfo cameraInfo)
        {
            Info = cameraInfo;
            ConfigInfo = new CI();
        }

        public Photo(FileInfo finfo)
        {
            // The file type is decided from the file name alone.
            PhotoFileType type = Tool.GetTypeByFileName(finfo.FullName);
            ConfigInfo = new CI();
            switch (type)
            {
                case PhotoFileType.Raw:
                    // Raw files: the metadata comes from DllProxy, and the preview image comes
                    // from ReadRaw into a buffer the size of the file, with len updated to the
                    // byte count written.
                    Info = DllProxy.GetRawInfo(finfo);
                    unsafe
                    {
                        int len = (int)finfo.Length;
                        byte[] data = new byte[len];
                        fixed (byte* p = data)
                        {
                            DllProxy.ReadRaw(new[] { "dr", "-e", finfo.FullName },
                                null, null, null, null, null, null, null, null,
                                null, null, null, null, null,
                                p, &len);
						}
						BitmapSource bitmap = null;
                        using (MemoryStream stream = new MemoryStream(data, 0, len))
						{
                            // A binary PPM header ("P6" and a newline) is parsed by hand; anything
                            // else is handed to the WPF decoders.
                            if (stream.ReadByte() == 0x50 && stream.ReadByte() == 0x36 && stream.ReadByte() == 0x0A)
                            {
								int width = Tool.ReadPpmNumber(stream);
								int height = Tool.ReadPpmNumber(stream);
								int max = Tool.ReadPpmNumber(stream);
								// Accepts only 8-bit PPM whose pixel bytes exactly fill the rest
								// of the buffer; otherwise it throws FileFormatException. Example:
								// a 160x120 image needs exactly 57,600 bytes.
								if (width * height * 3 == stream.Length - stream.Position && max == 255)
								{
									byte[] pixels = new byte[stream.Length - stream.Position];
									stream.Read(pixels, 0, pixels.Length);
									bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Rgb24, null, pixels, width * 3);
								}
								else throw new FileFormatException();
                            }
                            else
							{
								stream.Seek(0, SeekOrigin.Begin);
								bitmap = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.None);
							}
							// Flip codes 3, 5 and 6 rotate by 180, 270 and 90 degrees; any other
							// value leaves the image as decoded.
							switch (Info.Flip)
							{
								case 3: bitmap = new TransformedBitmap(bitmap, new RotateTransform(180)); break;
								case 5: bitmap = new TransformedBitmap(bitmap, new RotateTransform(270)); break;
								case 6: bitmap = new TransformedBitmap(bitmap, new RotateTransform(90)); break;
							}
                            // Tool.ResizeBitmapSource is called with 128 to build the thumbnail.
                            Info.Thumbnail = Tool.ResizeBitmapSource(bitmap, 128);
						}
					}
					break;
				case PhotoFileType.None:
					// Files of unknown type are rejected before any reading.
					throw new FileFormatException("Photo file error, don't read thumbnail. " + finfo.FullName);
				default:
					using (FileStream stream = new FileStream(finfo.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
					{
						BitmapFrame img = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.None);
						Info = new CameraInfo();
                        Info.Width = img.PixelWidth;
                        Info.Height = img.PixelHeight;
                        if (img.Metadata is BitmapMetadata)
						{
							Info.SetValue(img.Metadata as BitmapMetadata);
						}
                        // Lookup is by bare file name, so entries in these tables override make,
                        // model and capture time for any file with that name, whatever its folder.
                        if (Macro.DateTimeOffsetData.ContainsKey(Path.GetFileName(finfo.Name)))
                        {
                            Info.Make = "Zalvovex";
                            Info.Model = Macro.ModelData[Path.GetFileName(finfo.Name)];
                            Info.Original = Macro.DateTimeOffsetData[Path.GetFileName(finfo.Name)];
                        }
                        // Uses the embedded thumbnail when there is one, and otherwise the full
                        // decoded frame.
                        BitmapSource thumbnail = img.Thumbnail == null ? img : img.Thumbnail;
						Info.Thumbnail = Tool.ResizeBitmapSource(thumbnail, 128);
					}
					break;
			}
			// Set last for every file type, because GetHashCode and the surface key depend on
			// these values.
			Info.FullName = finfo.FullName;
            Info.Length = finfo.Length;
            Info.LastWriteTimeUtc = finfo.LastWriteTimeUtc;
        }
        /// <summary>
        /// Replaces ConfigInfo only with a stored CI whose VE is 1. A missing file, any other
        /// version, a wrong type or any exception returns false and keeps the current history.
        /// </summary>
        public bool ReadConfigFile()
        {
            if (File.Exists(this.Info.ConfigName))
            {
                try
                {
                    CI ci = Tool.ReadObject(Info.ConfigName) as CI;
                    if (ci != null)
                    {
                        if (ci.VE == 1)
                        {
                            ConfigInfo = ci;
                            return true;
                        }
                    }
                }
                catch { }
            }
            return false;
        }
		public string PhotoFileName
		{
			get
			{
				// Returns only the name part of FullName, without folders.
				FileInfo info = new FileInfo(Info.FullName);
				return info.Name;
			}
		}
        /// <summary>
        /// Records a new edit at the active position, drops any redo tail, and saves the config
        /// file.
        /// </summary>
        public void AddAct(IAct act)
        {
            if (ConfigInfo.LA == null)
            {
                // A first edit creates [default AP, act] with AI = 1, so CreatePreset always finds
                // an AP at index 0.
                ConfigInfo.SetActList(new List<IAct>());
                ConfigInfo.LA.Add(new AP(Macro.Single.DefaultPreset));
                ConfigInfo.LA.Add(act);
                ConfigInfo.AI = 1;
            }
            else
            {
                bool replace;
                // An act replaces the active entry instead of being appended when it has the same
                // type as that entry; for AD acts the Field must also match, so repeated tweaks of
                // one control collapse into one history step.
                if (ConfigInfo.LastAct != null && act.GetType() == ConfigInfo.LA[ConfigInfo.AI].GetType())
                {
                    var fd = act as AD;
                    if (fd != null)
                    {
                        var t = ConfigInfo.LA[ConfigInfo.AI] as AD;
                        if (fd.Field == t.Field)
                            replace = true;
                        else
                            replace = false;
                    }
                    else replace = true;
                }
                else
                    replace = false;
                // Drops every entry after AI. For example, with Count 5 and AI 2, indexes 4 and 3
                // go, and an appended act leaves Count 4 and AI 3.
                for (int i = ConfigInfo.LA.Count - 1; i > ConfigInfo.AI; i--)
                    ConfigInfo.LA.RemoveAt(i);
                if (replace)
                {
                    ConfigInfo.LA[ConfigInfo.AI] = act;
                    // After truncation Count - 1 equals the old AI, so a replacement leaves the
                    // index where it was.
                    ConfigInfo.AI = ConfigInfo.LA.Count - 1;
                }
                else
                {
                    ConfigInfo.LA.Add(act);
                    ConfigInfo.AI = ConfigInfo.LA.Count - 1;
                }
            }
            Tool.WriteConfigFile(this);
        }
        /// <summary>
        /// Tests seven temperature offsets evenly spaced inside [min, max] and returns a narrower
        /// interval around the one whose hue histogram is flattest.
        /// </summary>
        public Point GetAutoTemp(FloatImage img, double min, double max)
        {
            // Splits the range into 8 steps, so candidates are min + l through min + 7l. For
            // -5000..5000, l = 1250 and the candidates run from -3750 to 3750.
            double l = (max - min) / 8;
            var testRgb2Lms = new double[7][];
            for (int i = 0; i < 7; i++)
            {
                double temp = l * (i + 1) + min;
                testRgb2Lms[i] = GetRgb2Lms(false, temp);
            }
            int[,] testHis = new int[7, 256];
            float[] imgData = img.GetData();
            // Rows run in parallel and share testHis, which is why each bin is incremented with
            // Interlocked.
            ParallelHelper.For(0, img.Height, y =>
            {
                int p = y * img.Width;
                for (int x = 0; x < img.Width; x++)
                {
                    int pixel = (p + x) * 3;
                    // Channels are clamped to [0, 1] before the transforms.
                    double r = Math.Min(1, Math.Max(0, imgData[pixel]));
                    double g = Math.Min(1, Math.Max(0, imgData[pixel + 1]));
                    double b = Math.Min(1, Math.Max(0, imgData[pixel + 2]));
                    for (int i = 0; i < 7; i++)
                    {
                        double l2 = testRgb2Lms[i][0] * r + testRgb2Lms[i][1] * g +
                                    testRgb2Lms[i][2] * b;
                        double m2 = testRgb2Lms[i][3] * r + testRgb2Lms[i][4] * g +
                                    testRgb2Lms[i][5] * b;
                        double s2 = testRgb2Lms[i][6] * r + testRgb2Lms[i][7] * g +
                                    testRgb2Lms[i][8] * b;

                        // A signed power of 0.43 keeps negative responses negative instead of
                        // producing NaN.
                        double l3 = l2 < 0 ? -Math.Pow(-l2, 0.43) : Math.Pow(l2, 0.43);
                        double m3 = m2 < 0 ? -Math.Pow(-m2, 0.43) : Math.Pow(m2, 0.43);
                        double s3 = s2 < 0 ? -Math.Pow(-s2, 0.43) : Math.Pow(s2, 0.43);

                        double Ct = l3 * 4.455 + m3 * -4.851 + s3 * 0.396;
                        double Cp = l3 * 0.8056 + m3 * 0.3572 + s3 * -1.1628;

                        double h = Math.Atan2(Ct, Cp);
                        // h + π spans 0 to 2π, which this factor maps onto about 0 to 255; the
                        // clamp keeps the bin inside 0..255.
                        int hIndex = Math.Min(255, Math.Max(0, (int)((h + Math.PI) * 40.58451048843331)));
                        Interlocked.Increment(ref testHis[i, hIndex]);
                    }
                }
            });

            // Each candidate scores the sum of squared differences between its bins and a uniform
            // count of pixels/256, so a lower score means more even hues.
            double his = img.Height * img.Width / 256.0;
            var hisSum = new double[7];
            for (int i = 0; i < 7; i++)
            {
                for (int j = 0; j < 256; j++)
                {
                    hisSum[i] += Math.Pow(testHis[i, j] - his, 2);
                }
            }
            int index = 0;
            // Ties keep the lower index, because only a strictly smaller score replaces the best.
            for (int i = 1; i < 7; i++)
            {
                if (hisSum[i] < hisSum[index])
                    index = i;
            }
            // Each result is 2l wide, which is a quarter of the input range. For example, index 2
            // on -5000..5000 returns (-2500, 0); an end candidate keeps its outer bound.
            if (index == 0)
                return new Point(min, l * (index + 1 + 1) + min);
            else if (index == 6)
                return new Point(l * (index - 1 + 1) + min, max);
            else return new Point(l * (index - 1 + 1) + min, l * (index + 1 + 1) + min);
        }
        //fill knowledge of history and rotate
        public TimeSpan FillInfo(bool isFast, ChartSearcher searcher)
        {
            // Must run before any rendering that uses GetRgb2Lms, since it sets the colour space
            // those branches read.
            Info.Profiles = Tool.GetColorSpace(Info.FullName);
            var decodeStart = DateTime.Now;
			FloatImage full = FloatImage.Create(Info, isFast, true);
            // Only decode time is measured and returned; the analysis that follows isn't included.
            var decodeTime = (DateTime.Now - decodeStart).Duration();
            FloatImage fit = full.Resize(1024, 1024);

            FloatImage smallImg = full.Resize(256, 256);
            Point temp1, temp2, temp3, temp4;
            if (Info.ColorTemperature != null)
            {
                // With a camera temperature T, the offsets are chosen so that the absolute range
                // is 2000..12000; four calls narrow it from 10000 wide to about 39. For T = 5000,
                // the search starts at -3000..7000.
                temp1 = GetAutoTemp(smallImg, 2000 - Info.ColorTemperature.Value, 12000 - Info.ColorTemperature.Value);
                temp2 = GetAutoTemp(smallImg, temp1.X, temp1.Y);
                temp3 = GetAutoTemp(smallImg, temp2.X, temp2.Y);
                temp4 = GetAutoTemp(smallImg, temp3.X, temp3.Y);

                double temp = (temp4.X + temp4.Y) / 2;
                temp += Info.ColorTemperature.Value;
                // Results within 50 of either end snap to that end; others are clamped to
                // 2000..12000.
                if (Math.Abs(temp - 2000) < 50)
                    Info.AutoTemperature = 2000;
                else if (Math.Abs(temp - 12000) < 50)
                    Info.AutoTemperature = 12000;
                else Info.AutoTemperature = (int)Math.Max(2000, Math.Min(12000, temp));
            }
            else
            {
                temp1 = GetAutoTemp(smallImg, -5000, 5000);
                temp2 = GetAutoTemp(smallImg, temp1.X, temp1.Y);
                temp3 = GetAutoTemp(smallImg, temp2.X, temp2.Y);
                temp4 = GetAutoTemp(smallImg, temp3.X, temp3.Y);

				double temp = (temp4.X + temp4.Y) / 2;
                // Without camera data, the value stays a pure offset in -5000..5000, with the same
                // snapping and clamping.
                if (Math.Abs(temp - -5000) < 50)
                    Info.AutoTemperature = -5000;
                else if (Math.Abs(temp - 5000) < 50)
					Info.AutoTemperature = 5000;
				else Info.AutoTemperature = (int)Math.Max(-5000, Math.Min(5000, temp));
			}

            Point black = fit.CreateAutoBlackExposure();

            // The black offset is limited below at -0.02. GetRangeValue is given the source range
            // -0.02..0.02 and the target range -100..100.
            double realBlack = Math.Max(-black.X, -0.02);
            Info.AutoBlack = (int)Tool.GetRangeValue(-0.02, 0.02, realBlack, -100, 100);
            // For example, black.Y 0.5 with realBlack 0 gives a scale of 2.
            Info.TargetExposureScale = 1 / (black.Y + realBlack);

            // Both non-unit branches compute log base π/2 of the scale, since log(s·π/2)/log(π/2)
            // − 1 = log(s)/log(π/2). A scale of 2 gives about 1.53, and a scale of exactly 1 gives
            // 0.
            if (Info.TargetExposureScale > 1)
                Info.AutoExposure = Math.Log(Info.TargetExposureScale * Math.PI * 0.5, Math.PI * 0.5) - 1;
			else if (Info.TargetExposureScale < 1)
                Info.AutoExposure = Math.Log(Info.TargetExposureScale * Math.PI * 0.5, Math.PI * 0.5) - 1;
			else Info.AutoExposure = 0;
            Info.AutoExposure = Math.Min(5.0, Info.AutoExposure);
            TargetSize targetSize = new TargetSize(this, 1024, 1024, false, false);
            // Histogram of the untouched image; the LumHis path decodes on its own, so the surface
            // caches are not used.
            var his = (int[])GetEffect(PhotoObjectType.LumHis,
                Macro.OriginalPreEffect.Clone(this), true, targetSize, 0,
                0, 0, 0, Info.Profiles, true);
            // Weighted luminance sum, with each bin i counted at i/4095 of full scale.
            double sum = 0;
            for (int i = 0; i < his.Length; i++)
            {
                sum += 1.0 * i / (his.Length - 1) * his[i];
            }

            Preset curPreset = Macro.OriginalPreEffect.Clone(this);
            curPreset.Exposure = Info.AutoExposure;
            var curHis = (int[])GetEffect(PhotoObjectType.LumHis,
                curPreset, true, targetSize, 0, 0, 0, 0, Info.Profiles, true);
            // Bisection over mid in [-1, 1], with r as the lower and l as the upper bound, looking
            // for the power that makes the auto-exposed histogram match the original weighted sum.
            double r = -1;
            double l = 1;
            for (int i = 0; i < 8; i++)
            {
                double mid = (r + l) / 2;
                // mid -1 gives power 1.5 (darker), 0 gives 1, and 1 gives 1/1.5 ≈ 0.667
                // (brighter).
                double power = mid < 0 ? 0.5 * -mid + 1 : 1 / (0.5 * mid + 1);
                double curSum = 0;
                for (int j = 0; j < curHis.Length; j++)
                {
                    curSum += Math.Pow(1.0 * j / (curHis.Length - 1), power) * curHis[j];
                }
                // A sum that is too bright moves the upper bound down toward darkening powers.
                // Eight halvings leave an interval 2/256 wide.
                if (curSum > sum)
                    l = mid;
                else r = mid;
            }
            double power1 = (r + l) / 2;

            Info.AutoBrightness = (int)Tool.GetRangeValue(-1, 1, power1, -100, 100);

            // The search is skipped without a searcher and for one specific file name.
            if (searcher != null &&
                !Path.GetFileName(Info.FullName).Equals("PhoHel_D3.jpg"))

            {
                Target = searcher.Search(fit, 0.023529411764705882 / Info.TargetExposureScale, full);
                if (Target != null)
                {
                    Preset curPre = Macro.OriginalPreEffect.Clone(this);
                    TargetSize ts = new TargetSize(
                        this, 72, 72, false, true);
                    // The 72x72 sRGB preview is rendered before _CA is replaced, so it uses
                    // whatever chart matrix the photo held before the search.
                    Info.TargetThumbnail = (BitmapSource)GetEffect(PhotoObjectType.BitmapSource,
                       curPre, true, ts, 0, 0, 0, 0, ColorSpace.Srgb, true);
                    _CA = Target.GetCat();
                }
            }
            // Marks the photo as analysed once all auto values are stored.
            Info.IsFill = true;
            return decodeTime;
        }
    }

    /// <summary>
    /// A double-precision colour triple; equality and the hash both use exact component values.
    /// </summary>
    [Serializable]
    public struct RawRgb
    {
        public double RC { get; set; }
        public double GC { get; set; }
        public double BC { get; set; }

        public RawRgb(double rv, double gv, double bv)
            : this()
        {
            RC = rv;
            GC = gv;
            BC = bv;
        }
        public override string ToString()
        {
            // Invariant culture and three decimals: (0.5, 1, 0.25) prints as "RawRGB(0.500, 1.000,
            // 0.250)".
            string s = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "RawRGB({0:F3}, {1:F3}, {2:F3})", RC, GC, BC);
            return s;
        }
        public override int GetHashCode()
        {
            // Uses the same multiply-by-33 mixing as Photo.GetHashCode, so equal triples hash
            // equally.
            return ((RC.GetHashCode() * 33 + GC.GetHashCode()) * 33 + BC.GetHashCode());
        }

        public override bool Equals(object obj)
        {
            if (obj is RawRgb)
            {
                var other = (RawRgb)obj;
                // Components are compared with exact ==, with no tolerance.
                return (other.RC == RC && other.GC == GC && other.BC == BC);
            }
            return false;
        }

        public static bool operator ==(RawRgb left, RawRgb right)
        {
            // Both operators go through Equals, so they follow the same exact comparison.
            return left.Equals(right);
        }

        public static bool operator !=(RawRgb left, RawRgb right)
        {
            return !left.Equals(right);
        }
    }
    /// <summary>
    /// Single-precision counterpart of RawRgb; unlike RawRgb it is not marked Serializable.
    /// </summary>
    public struct RawRgbFloat
    {
        public float RC { get; set; }
        public float GC { get; set; }
        public float BC { get; set; }

        public RawRgbFloat(float rv, float gv, float bv)
            : this()
        {
            RC = rv;
            GC = gv;
            BC = bv;
        }
        public override string ToString()
        {
            // Prints the same "RawRGB" prefix as the double type, so the two can't be told apart
            // from the string alone.
            string s = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "RawRGB({0:F3}, {1:F3}, {2:F3})", RC, GC, BC);
            return s;
        }
        public override int GetHashCode()
        {
            // Same mixing as RawRgb, applied to the float hashes.
            return ((RC.GetHashCode() * 33 + GC.GetHashCode()) * 33 + BC.GetHashCode());
        }

        public override bool Equals(object obj)
        {
            if (obj is RawRgbFloat)
            {
                var other = (RawRgbFloat)obj;
                // Exact float comparison, matching RawRgb.
                return (other.RC == RC && other.GC == GC && other.BC == BC);
            }
            return false;
        }

        public static bool operator ==(RawRgbFloat left, RawRgbFloat right)
        {
            // Both operators go through Equals.
            return left.Equals(right);
        }

        public static bool operator !=(RawRgbFloat left, RawRgbFloat right)
        {
            return !left.Equals(right);
        }
    }
}

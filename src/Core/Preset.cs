/*
 * Holds one set of photo-editing settings in four fixed-size arrays: five flags, eleven doubles,
 * fifty-three shorts and two strings. Every named setting property reads or writes one slot of
 * these arrays, and the arrays are what gets serialized and what UpdateId hashes. Id is excluded
 * from serialization, so it must be recomputed with UpdateId after loading or editing.
 * Clone(Photo) copies the arrays and then fills in crop and auto values from the target photo. The
 * *Parameter properties hand each slider value to Tool.GetRangeValue with its own ranges, and
 * CreateToolTip lists the settings that are switched on or non-zero.
 */
using System;
using System.Collections.Generic;

using System.Windows;
using System.Windows.Controls;
using System.Globalization;

namespace Zalvovex.Core {
	/// <summary>
	/// Serializable, so the arrays, cat, Ver and RatioStatus are written out and read back as they
	/// are. Moving a property to another slot index or resizing an array changes what previously
	/// stored presets mean when they are read, and it changes their Id.
	/// </summary>
	[Serializable]
	public class Preset {
		#region Info
		/// <summary>
		/// Flag slots 0 to 4, used by AutoExposure, AutoBlack, AutoBrightness, IsCorrection and
		/// AutoTemperature.
		/// </summary>
		private bool[] boolList = new bool[5];
		/// <summary>
		/// Double slots 0 to 10, used by the custom ratio terms, Exposure, the three CA values,
		/// Rotate and the four crop fractions.
		/// </summary>
		private double[] doubleList = new double[11];
		/// <summary>
		/// Short slots 0 to 52. The int properties over these slots narrow on write, so a value
		/// outside -32768..32767 does not survive the round trip.
		/// </summary>
		private short[] shortList = new short[53];
		/// <summary>
		/// Slot 0 is Name and slot 1 is SimulationName. Because Name lives here, renaming a preset
		/// changes its Id.
		/// </summary>
		private string[] stringList = new string[2];

		/// <summary>
		/// Id is skipped by serialization, so after deserialization it reads 0 until UpdateId runs
		/// again.
		/// </summary>
		[NonSerialized]
		int _Id;
		public int Id {
			get {
				return _Id;
			}
			set {
				_Id = value;
			}
		}
		/// <summary>
		/// Version number hashed first by UpdateId. The constructor sets it to 1, and Clone does
		/// not copy it from the source.
		/// </summary>
		public short Ver { get; set; }

		/// <summary>
		/// Selects which branch of Ratio applies. It also feeds the end of the Id hash, and any
		/// value other than Rfree makes Clone recompute the crop.
		/// </summary>
		public RatioType RatioStatus { get; set; }
		#endregion

		#region Create and Update
		/// <summary>
		/// Besides the name, only a few slots get non-zero starting values here. The custom ratio
		/// becomes 1:1, the crop covers the full image (width and height fractions of 1), and
		/// UsmRadius and BlurDetail sit at 50. CreateToolTip treats 50 as the unremarkable value
		/// for those two. IsCorrection starts true, so a fresh preset already shows a Correction
		/// row.
		/// </summary>
		public Preset(string presetName) {
			Ver = 1;

			Name = presetName;

			RatioStatus = RatioType.Rfree;
			RatioCustomA = RatioCustomB = CropW = CropH = 1;
			UsmRadius = BlurDetail = 50;
			IsCorrection = true;
		}

		/// <summary>
		/// Computes a multiply-by-33 hash over Ver, each flag, double, short and non-null string in
		/// slot order, then the cat table if present, and finally RatioStatus. Two presets with
		/// identical slots, cat and ratio get the same Id, but different settings can still
		/// collide. The repeated multiplication overflows int for almost any preset; that is only
		/// harmless in an unchecked context, where it wraps.
		/// </summary>
		public void UpdateId() {
			int hash = Ver.GetHashCode();

			foreach (bool v in boolList)
				hash = hash * 33 + v.GetHashCode();

			foreach (double v in doubleList)
				hash = hash * 33 + v.GetHashCode();

			foreach (short v in shortList)
				hash = hash * 33 + v.GetHashCode();

			// Null strings add nothing to the hash, so a null SimulationName and an absent one
			// hash alike.
			foreach (string v in stringList) {
				if (v != null) {
					hash = hash * 33 + v.GetHashCode();
				}
			}

			// foreach over a two-dimensional array visits every element in row-major order, so
			// transposed tables hash differently.
			if (cat != null) {
				foreach (double v in cat) {
					hash = hash * 33 + v.GetHashCode();
				}
			}

			// RatioStatus is mixed in last and the result is stored through the Id setter.
			Id = hash * 33 + RatioStatus.GetHashCode();
		}
		#endregion

		/// <summary>
		/// Builds a copy for a specific photo. The constructor first seeds the defaults, then every
		/// array is replaced by a copy of this preset's arrays, so edits to the copy do not reach
		/// the original. UpdateId runs before the crop and auto values are written, so the clone's
		/// Id reflects the stored settings rather than the photo-specific ones. photo.Info must be
		/// non-null, and its width and height must be non-zero when the ratio is fixed.
		/// </summary>
		public Preset Clone(Photo photo) {
			var p = new Preset(Name);

			//InfoAsh
			p.boolList = boolList.Clone() as bool[];
			p.doubleList = doubleList.Clone() as double[];
			p.shortList = shortList.Clone() as short[];
			p.stringList = stringList.Clone() as string[];
			// cat is copied too, so SetCat on either preset afterwards does not affect the other.
			p.cat = cat == null ? null : cat.Clone() as double[,];

			p.RatioStatus = RatioStatus;
			p.UpdateId();

			// For a fixed ratio, the crop is recomputed as a centred rectangle expressed in
			// fractions of the photo size. If GetRatioSize returned 3000 by 3000 for a 4000 by
			// 3000 photo, the results would be CropW 0.75, CropH 1, CropX (4000-3000)/8000 = 0.125
			// and CropY 0.
			if (p.RatioStatus != RatioType.Rfree) {
				Size cropNew = CropViewport.GetRatioSize(new Size(photo.Info.Width, photo.Info.Height), p.Ratio);

				p.CropW = cropNew.Width / photo.Info.Width;
				p.CropH = cropNew.Height / photo.Info.Height;
				p.CropX = (photo.Info.Width - cropNew.Width) / (photo.Info.Width * 2);
				p.CropY = (photo.Info.Height - cropNew.Height) / (photo.Info.Height * 2);
			}

			// Each auto flag replaces the copied value with the figure the photo's info computed.
			// The flag itself stays set, which is why CreateToolTip shows "Auto" instead of the
			// number.
			if (AutoExposure) {
				p.Exposure = photo.Info.AutoExposure;
			}
			if (AutoBlack) {
				p.Black = photo.Info.AutoBlack;
			}
			if (AutoBrightness) {
				p.Brightness = photo.Info.AutoBrightness;
			}
			// When the photo reports a colour temperature, the stored offset is the auto figure
			// minus that value, truncated to int; otherwise the auto figure is stored directly.
			// Either way ColorTemp narrows it to a short.
			if (AutoTemperature) {
				if (photo.Info.ColorTemperature != null) {
					p.ColorTemp = (int) (photo.Info.AutoTemperature - photo.Info.ColorTemperature.Value);
				}
				else {
					p.ColorTemp = photo.Info.AutoTemperature;
				}
			}
			return p;
		}

		/// <summary>
		/// If Name is an application resource key, the text is bound with SetResourceReference so
		/// it follows later changes to that resource. Any other name is shown literally.
		/// </summary>
		public void SetTextBlock(TextBlock tb) {
			if (Application.Current.Resources.Contains(Name)) {
				tb.SetResourceReference(TextBlock.TextProperty, Name);
			}
			else {
				tb.Text = Name;
			}
		}

		/// <summary>
		/// The maximum radius is the longer side times 0.000875, divided by the view scale.
		/// Tool.GetRangeValue then receives BlurStrength with a 0–100 input range and a 0-to-radius
		/// output range. Example: a 4000 px side at scale 2 gives 3.5 / 2 = 1.75 as the upper end.
		/// A scale of 0 makes the radius infinite.
		/// </summary>
		public double GetBlurRadius(int width, int height, double scale) {
			double radius = System.Math.Max(width, height) * 0.000875;
			radius /= scale;
			return Tool.GetRangeValue(0.0, 100.0, BlurStrength, 0.0, radius);
		}

		/// <summary>
		/// Same shape as GetBlurRadius, but the side is multiplied by Tool.GetSaftFloat(5) and the
		/// 0–100 input is UsmRadius. The constructor's default of 50 sits in the middle of that
		/// input range.
		/// </summary>
		public double GetPhotoUsmRadius(int width, int height, double scale) {
			double radius = Math.Max(width, height) * Tool.GetSaftFloat(5);
			radius /= scale;
			return Tool.GetRangeValue(0.0, 100.0, UsmRadius, 0.0, radius);
		}

		/// <summary>
		/// Static because it depends only on the image size and scale, with no slider value. It
		/// returns the longer side times Tool.GetSaftFloat(4), divided by scale.
		/// </summary>
		public static double GetClarityRadius(int width, int height, double scale) {
			double radius = Math.Max(width, height) * Tool.GetSaftFloat(4);
			radius /= scale;
			return radius;
		}

		#region property
		/// <summary>
		/// Returns a multiplier on linear light. Exposure 0 is exactly 1.
		/// </summary>
		public double ExposureScale {
			get {
				if (Exposure == 0.0) {
					return 1.0;
				}
				// For positive values, π divided by Tool.GetSaftInt(3) is raised to Exposure+1 and
				// then divided by π/2.
				if (Exposure > 0.0) {
					return System.Math.Pow(System.Math.PI / Tool.GetSaftInt(3), Exposure + 1.0) / (System.Math.PI / 2.0);
				}
				else {
					// For negative values this reduces to (π/2) raised to Exposure. Example:
					// Exposure -1 gives 1 / ((π/2)² / (π/2)) = 2/π ≈ 0.637.
					return 1.0 / (System.Math.Pow(System.Math.PI / 2.0, 1.0 - Exposure) / (System.Math.PI / 2.0));
				}
			}
		}

		/// <summary>
		/// The start is rounded up and the size rounded down after subtracting the fractional
		/// shift, so the integer rectangle stays inside the fractional crop. E.g. CropX 0.125 of
		/// 1001 px gives cx 125.125, rx 126, width 0.75*1001 - (126-125.125) = 749.875, floored to
		/// 749.
		/// </summary>
		public Int32Rect GetCropRect(int width, int height) {
			// The crop fields are fractions of the full image, so multiplying by the pixel size
			// gives fractional pixel positions before rounding.
			double cx = CropX * width;
			int rx = (int) Math.Ceiling(cx);
			double cy = CropY * height;
			int ry = (int) Math.Ceiling(cy);
			double rWidthT = CropW * width - (rx - cx);
			int rWidth = (int) Math.Floor(rWidthT);
			double rHeightT = CropH * height - (ry - cy);
			int rHeight = (int) Math.Floor(rHeightT);
			return new Int32Rect(rx, ry, rWidth, rHeight);
		}
		#endregion

		#region ToolTip
		/// <summary>
		/// Appends a name block and a value block at the same index of their two lists.
		/// CreateToolTip relies on that pairing when it builds rows.
		/// </summary>
		static void AddToolTip(List<TextBlock> nameList, List<TextBlock> valueList, string name, string value) {
			TextBlock nameTb = new TextBlock();
			nameTb.Text = name;
			nameList.Add(nameTb);
			TextBlock valueTb = new TextBlock();
			valueTb.Text = value;
			valueList.Add(valueTb);
		}

		/// <summary>
		/// Adds rows in a fixed order, one per setting that is on or non-zero. It then sizes every
		/// row to the widest name and value and returns a vertical StackPanel. If no setting
		/// qualifies it returns null, so callers can skip showing a tooltip.
		/// </summary>
		public object CreateToolTip() {
			List<TextBlock> nameList = new List<TextBlock>();
			List<TextBlock> valueList = new List<TextBlock>();

			// The simulation row appears whenever a cat table is attached, using SimulationName as
			// its value even when that is null.
			if (cat != null) {
				AddToolTip(nameList, valueList, Tool.GetStr("Simulation"), SimulationName);
			}
			// With radius at 50 and threshold at 0, sharpening shows as a single "Sharp" entry.
			// Otherwise the amount is listed under UsmAmount further down, next to the radius and
			// threshold rows, so the amount is never shown twice.
			if ((UsmAmount != 0) && (UsmRadius == 50) && (UsmThreshold == 0)) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["Sharp"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["Sharp"].Format, UsmAmount));
			}
			if (Clarity != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["Clarity"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["Clarity"].Format, Clarity));
			}
			if (Dehaze != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["Dehaze"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["Dehaze"].Format, Dehaze));
			}
			if (Denoise != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["Denoise"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["Denoise"].Format, Denoise));
			}
			// When an auto flag is set, its row reads "Auto" and the stored number is ignored.
			// Only without the flag does a non-zero value get its own row.
			if (AutoExposure) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["Exposure"].ActName), Tool.GetStr("Auto"));
			}
			else if (Exposure != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["Exposure"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["Exposure"].Format, Exposure));
			}
			if (AutoBlack) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["Black"].ActName), Tool.GetStr("Auto"));
			}
			else if (Black != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["Black"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["Black"].Format, Black));
			}
			if (Contrast != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["Contrast"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["Contrast"].Format, Contrast));
			}
			if (AutoBrightness) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["Brightness"].ActName), Tool.GetStr("Auto"));
			}
			else if (Brightness != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["Brightness"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["Brightness"].Format, Brightness));
			}
			if (Highlight != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["Highlight"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["Highlight"].Format, Highlight));
			}
			if (Light != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["Light"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["Light"].Format, Light));
			}
			if (Dark != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["Dark"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["Dark"].Format, Dark));
			}
			if (Shadow != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["Shadow"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["Shadow"].Format, Shadow));
			}
			// A positive temperature offset gets an explicit '+' prepended. Negative values are
			// formatted as they are.
			if (AutoTemperature) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["ColorTemp"].ActName), Tool.GetStr("Auto"));
			}
			else if (ColorTemp != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["ColorTemp"].ActName), (ColorTemp < 0) ? String.Format(CultureInfo.InvariantCulture, Macro.ActData["ColorTemp"].Format, ColorTemp) : '+' + String.Format(CultureInfo.InvariantCulture, Macro.ActData["ColorTemp"].Format, ColorTemp));
			}
			if (Saturation != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["Saturation"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["Saturation"].Format, Saturation));
			}
			if (BalanceGreenMagenta != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["BalanceGreenMagenta"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["BalanceGreenMagenta"].Format, BalanceGreenMagenta));
			}
			if (BalanceBlueYellow != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["BalanceBlueYellow"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["BalanceBlueYellow"].Format, BalanceBlueYellow));
			}
			// IsCorrection adds a row with an empty value string. Since the constructor turns it
			// on, most presets include this row.
			if (IsCorrection) {
				AddToolTip(nameList, valueList, Tool.GetStr("Correction"), "");
			}
			// The ratio row is text from RatioStatusExtensions.GetString, which also receives the
			// custom terms.
			if (RatioStatus != RatioType.Rfree) {
				AddToolTip(nameList, valueList, Tool.GetStr("AspectRatio"), RatioStatusExtensions.GetString(RatioStatus, RatioCustomA, RatioCustomB));
			}
			if (Saddle != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["Saddle"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["Saddle"].Format, Saddle));
			}
			if (VerTrapezia != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["VerTrapezia"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["VerTrapezia"].Format, VerTrapezia));
			}
			if (HorTrapezia != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["HorTrapezia"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["HorTrapezia"].Format, HorTrapezia));
			}
			// Complement of the "Sharp" case above: the amount is listed under its own name only
			// when radius or threshold differ from 50 and 0.
			if (UsmAmount != 0) {
				if ((UsmRadius != 50) || (UsmThreshold != 0)) {
					AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["UsmAmount"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["UsmAmount"].Format, UsmAmount));
				}
			}
			if (UsmRadius != 50) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["UsmRadius"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["UsmRadius"].Format, UsmRadius));
			}
			if (UsmThreshold != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["UsmThreshold"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["UsmThreshold"].Format, UsmThreshold));
			}
			if (BlurStrength != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["BlurStrength"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["BlurStrength"].Format, BlurStrength));
			}
			// BlurDetail is compared with 50, its constructor value, not with 0.
			if (BlurDetail != 50) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["BlurDetail"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["BlurDetail"].Format, BlurDetail));
			}
			if (CARedCyan != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["CARedCyan"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["CARedCyan"].Format, CARedCyan));
			}
			if (CAGreenPink != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["CAGreenPink"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["CAGreenPink"].Format, CAGreenPink));
			}
			if (CABlueYellow != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["CABlueYellow"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["CABlueYellow"].Format, CABlueYellow));
			}
			if (DarkStrength != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["DarkStrength"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["DarkStrength"].Format, DarkStrength));
			}
			if (DarkCenter != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["DarkCenter"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["DarkCenter"].Format, DarkCenter));
			}
			if (LuminanceBlue != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["LuminanceBlue"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["LuminanceBlue"].Format, LuminanceBlue));
			}
			if (LuminanceGreen != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["LuminanceGreen"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["LuminanceGreen"].Format, LuminanceGreen));
			}
			if (LuminanceYellow != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["LuminanceYellow"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["LuminanceYellow"].Format, LuminanceYellow));
			}
			if (LuminanceMagenta != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["LuminanceMagenta"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["LuminanceMagenta"].Format, LuminanceMagenta));
			}
			if (SaturationShadow != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["SaturationShadow"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["SaturationShadow"].Format, SaturationShadow));
			}
			if (SaturationDark != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["SaturationDark"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["SaturationDark"].Format, SaturationDark));
			}
			if (SaturationLight != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["SaturationLight"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["SaturationLight"].Format, SaturationLight));
			}
			if (SaturationHighlight != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["SaturationHighlight"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["SaturationHighlight"].Format, SaturationHighlight));
			}
			if (SaturationBlue != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["SaturationBlue"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["SaturationBlue"].Format, SaturationBlue));
			}
			if (SaturationGreen != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["SaturationGreen"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["SaturationGreen"].Format, SaturationGreen));
			}
			if (SaturationYellow != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["SaturationYellow"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["SaturationYellow"].Format, SaturationYellow));
			}
			if (SaturationMagenta != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["SaturationMagenta"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["SaturationMagenta"].Format, SaturationMagenta));
			}
			if (GreenMagentaShadow != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["GreenMagentaShadow"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["GreenMagentaShadow"].Format, GreenMagentaShadow));
			}
			if (GreenMagentaDark != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["GreenMagentaDark"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["GreenMagentaDark"].Format, GreenMagentaDark));
			}
			if (GreenMagentaLight != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["GreenMagentaLight"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["GreenMagentaLight"].Format, GreenMagentaLight));
			}
			if (GreenMagentaHighlight != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["GreenMagentaHighlight"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["GreenMagentaHighlight"].Format, GreenMagentaHighlight));
			}
			if (GreenMagentaBlue != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["GreenMagentaBlue"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["GreenMagentaBlue"].Format, GreenMagentaBlue));
			}
			if (GreenMagentaGreen != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["GreenMagentaGreen"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["GreenMagentaGreen"].Format, GreenMagentaGreen));
			}
			if (GreenMagentaYellow != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["GreenMagentaYellow"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["GreenMagentaYellow"].Format, GreenMagentaYellow));
			}
			if (GreenMagentaMagenta != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["GreenMagentaMagenta"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["GreenMagentaMagenta"].Format, GreenMagentaMagenta));
			}
			if (BlueYellowShadow != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["BlueYellowShadow"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["BlueYellowShadow"].Format, BlueYellowShadow));
			}
			if (BlueYellowDark != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["BlueYellowDark"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["BlueYellowDark"].Format, BlueYellowDark));
			}
			if (BlueYellowLight != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["BlueYellowLight"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["BlueYellowLight"].Format, BlueYellowLight));
			}
			if (BlueYellowHighlight != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["BlueYellowHighlight"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["BlueYellowHighlight"].Format, BlueYellowHighlight));
			}
			if (BlueYellowBlue != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["BlueYellowBlue"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["BlueYellowBlue"].Format, BlueYellowBlue));
			}
			if (BlueYellowGreen != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["BlueYellowGreen"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["BlueYellowGreen"].Format, BlueYellowGreen));
			}
			if (BlueYellowYellow != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["BlueYellowYellow"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["BlueYellowYellow"].Format, BlueYellowYellow));
			}
			if (BlueYellowMagenta != 0) {
				AddToolTip(nameList, valueList, Tool.GetStr(Macro.ActData["BlueYellowMagenta"].ActName), String.Format(CultureInfo.InvariantCulture, Macro.ActData["BlueYellowMagenta"].Format, BlueYellowMagenta));
			}

			// Both lists are measured first so every row can use the widest entry, aligning the
			// columns.
			double maxNameWidth = Double.MinValue;
			double maxValueWidth = Double.MinValue;
			// Indexing valueList with nameList's indices is valid only because AddToolTip always
			// adds to both lists together. Measuring against Macro.MaxSize sets DesiredSize, which
			// is the natural width of each block.
			for (int i = 0; i < nameList.Count; i++) {
				nameList[i].Measure(Macro.MaxSize);
				valueList[i].Measure(Macro.MaxSize);

				maxNameWidth = Math.Max(nameList[i].DesiredSize.Width, maxNameWidth);
				maxValueWidth = Math.Max(valueList[i].DesiredSize.Width, maxValueWidth);
			}

			StackPanel all = new StackPanel();

			for (int i = 0; i < nameList.Count; i++) {
				StackPanel one = new StackPanel();
				one.Orientation = Orientation.Horizontal;

				// Names are right-aligned with a 5-unit gap, and both columns get fixed widths, so
				// values line up across rows.
				nameList[i].TextAlignment = TextAlignment.Right;
				nameList[i].Margin = new Thickness(0, 0, 5, 0);
				nameList[i].Width = maxNameWidth;
				valueList[i].Width = maxValueWidth;

				one.Children.Add(nameList[i]);
				one.Children.Add(valueList[i]);

				all.Children.Add(one);
			}

			// maxNameWidth stays at Double.MinValue when there are no rows, but it is never
			// applied in that case because null is returned.
			if (all.Children.Count > 0) {
				return all;
			}

			return null;
		}
		#endregion

		#region InfoAsh Parameter
		/// <summary>
		/// Optional two-dimensional table. It is null unless SetCat assigns one, and it takes part
		/// in hashing, cloning and the simulation row of the tooltip.
		/// </summary>
		double[,] cat;

		/// <summary>
		/// Stores the caller's array without copying, so later changes to that array show through
		/// this preset until Clone copies it. Call UpdateId afterwards if Id must reflect the new
		/// table.
		/// </summary>
		public void SetCat(double[,] val) {
			cat = val;
		}

		/// <summary>
		/// Returns the stored reference itself, not a copy.
		/// </summary>
		public double[,] GetCat() {
			return cat;
		}

		public bool HasCat { get { return cat != null; } }

		/// <summary>
		/// The flag properties map one-to-one onto boolList slots 0 to 4. Setting one changes the
		/// data UpdateId hashes but does not refresh Id.
		/// </summary>
		public bool AutoExposure { set { boolList[0] = value; } get { return boolList[0]; } }

		public bool AutoBlack { set { boolList[1] = value; } get { return boolList[1]; } }

		public bool AutoBrightness { set { boolList[2] = value; } get { return boolList[2]; } }

		public bool IsCorrection { set { boolList[3] = value; } get { return boolList[3]; } }

		public bool AutoTemperature { set { boolList[4] = value; } get { return boolList[4]; } }

		/// <summary>
		/// RatioCustomA and RatioCustomB are only read by the default branch of Ratio, as A divided
		/// by B.
		/// </summary>
		public  double RatioCustomA     { get { return doubleList[ 0]; } set { doubleList[ 0]  = value; } }

		public  double RatioCustomB     { get { return doubleList[ 1]; } set { doubleList[ 1]  = value; } }

		public  double Exposure         { get { return doubleList[ 2]; } set { doubleList[ 2]  = value; } }

		public  double CARedCyan        { get { return doubleList[ 3]; } set { doubleList[ 3]  = value; } }

		public  double CAGreenPink      { get { return doubleList[ 4]; } set { doubleList[ 4]  = value; } }

		public  double CABlueYellow     { get { return doubleList[ 5]; } set { doubleList[ 5]  = value; } }

		public  double Rotate           { get { return doubleList[ 6]; } set { doubleList[ 6]  = value; } }

		/// <summary>
		/// CropX, CropY, CropW and CropH are fractions of the full image, consumed by GetCropRect
		/// and overwritten by Clone when the ratio is fixed.
		/// </summary>
		public  double CropX            { get { return doubleList[ 7]; } set { doubleList[ 7]  = value; } }

		public  double CropY            { get { return doubleList[ 8]; } set { doubleList[ 8]  = value; } }

		public  double CropW            { get { return doubleList[ 9]; } set { doubleList[ 9]  = value; } }

		public  double CropH            { get { return doubleList[10]; } set { doubleList[10]  = value; } }

		/// <summary>
		/// Each int setting is stored as a short in its own slot. The cast wraps values outside the
		/// short range, so 40000 reads back as -25536.
		/// </summary>
		public  int   Clarity          { get { return shortList[ 0]; } set { shortList[ 0]   = (short) value; } }

		public  int   Dehaze           { get { return shortList[ 1]; } set { shortList[ 1]   = (short) value; } }

		public  int   Denoise          { get { return shortList[ 2]; } set { shortList[ 2]   = (short) value; } }

		public  int   Black            { get { return shortList[ 3]; } set { shortList[ 3]   = (short) value; } }

		public  int   Contrast         { get { return shortList[ 4]; } set { shortList[ 4]   = (short) value; } }

		public  int   Brightness       { get { return shortList[ 5]; } set { shortList[ 5]   = (short) value; } }

		public  int   Highlight        { get { return shortList[ 6]; } set { shortList[ 6]   = (short) value; } }

		public  int   Light            { get { return shortList[ 7]; } set { shortList[ 7]   = (short) value; } }

		public  int   Dark             { get { return shortList[ 8]; } set { shortList[ 8]   = (short) value; } }

		public  int   ColorTemp        { get { return shortList[ 9]; } set { shortList[ 9]   = (short) value; } }

		public  int   Saturation       { get { return shortList[10]; } set { shortList[10]   = (short) value; } }

		public  int   BalanceGreenMagenta { get { return shortList[11]; } set { shortList[11]   = (short) value; } }

		public  int   BalanceBlueYellow { get { return shortList[12]; } set { shortList[12]   = (short) value; } }

		public  int   Saddle           { get { return shortList[13]; } set { shortList[13]   = (short) value; } }

		public  int   VerTrapezia      { get { return shortList[14]; } set { shortList[14]   = (short) value; } }

		public  int   HorTrapezia      { get { return shortList[15]; } set { shortList[15]   = (short) value; } }

		public  int   UsmAmount        { get { return shortList[16]; } set { shortList[16]   = (short) value; } }

		public  int   UsmRadius        { get { return shortList[17]; } set { shortList[17]   = (short) value; } }

		public  int   UsmThreshold     { get { return shortList[18]; } set { shortList[18]   = (short) value; } }

		public  int   BlurStrength     { get { return shortList[19]; } set { shortList[19]   = (short) value; } }

		public  int   BlurDetail       { get { return shortList[20]; } set { shortList[20]   = (short) value; } }

		public  int   DarkStrength     { get { return shortList[21]; } set { shortList[21]   = (short) value; } }

		public  int   DarkCenter       { get { return shortList[22]; } set { shortList[22]   = (short) value; } }

		public  int   SaturationHighlight { get { return shortList[23]; } set { shortList[23]   = (short) value; } }

		public  int   SaturationLight  { get { return shortList[24]; } set { shortList[24]   = (short) value; } }

		public  int   SaturationDark   { get { return shortList[25]; } set { shortList[25]   = (short) value; } }

		public  int   SaturationShadow { get { return shortList[26]; } set { shortList[26]   = (short) value; } }

		public  int   SaturationBlue   { get { return shortList[27]; } set { shortList[27]   = (short) value; } }

		public  int   SaturationGreen  { get { return shortList[28]; } set { shortList[28]   = (short) value; } }

		public  int   SaturationYellow { get { return shortList[29]; } set { shortList[29]   = (short) value; } }

		public  int   SaturationMagenta { get { return shortList[30]; } set { shortList[30]   = (short) value; } }

		public  int   GreenMagentaHighlight { get { return shortList[31]; } set { shortList[31]   = (short) value; } }

		public  int   GreenMagentaLight { get { return shortList[32]; } set { shortList[32]   = (short) value; } }

		public  int   GreenMagentaDark { get { return shortList[33]; } set { shortList[33]   = (short) value; } }

		public  int   GreenMagentaShadow { get { return shortList[34]; } set { shortList[34]   = (short) value; } }

		public  int   GreenMagentaBlue { get { return shortList[35]; } set { shortList[35]   = (short) value; } }

		public  int   GreenMagentaGreen { get { return shortList[36]; } set { shortList[36]   = (short) value; } }

		public  int   GreenMagentaYellow { get { return shortList[37]; } set { shortList[37]   = (short) value; } }

		public  int   GreenMagentaMagenta { get { return shortList[38]; } set { shortList[38]   = (short) value; } }

		public  int   BlueYellowHighlight { get { return shortList[39]; } set { shortList[39]   = (short) value; } }

		public  int   BlueYellowLight  { get { return shortList[40]; } set { shortList[40]   = (short) value; } }

		public  int   BlueYellowDark   { get { return shortList[41]; } set { shortList[41]   = (short) value; } }

		public  int   BlueYellowShadow { get { return shortList[42]; } set { shortList[42]   = (short) value; } }

		public  int   BlueYellowBlue   { get { return shortList[43]; } set { shortList[43]   = (short) value; } }

		public  int   BlueYellowGreen  { get { return shortList[44]; } set { shortList[44]   = (short) value; } }

		public  int   BlueYellowYellow { get { return shortList[45]; } set { shortList[45]   = (short) value; } }

		public  int   BlueYellowMagenta { get { return shortList[46]; } set { shortList[46]   = (short) value; } }

		public  int   LuminanceBlue    { get { return shortList[47]; } set { shortList[47]   = (short) value; } }

		public  int   LuminanceGreen   { get { return shortList[48]; } set { shortList[48]   = (short) value; } }

		public  int   LuminanceYellow  { get { return shortList[49]; } set { shortList[49]   = (short) value; } }

		public  int   LuminanceMagenta { get { return shortList[50]; } set { shortList[50]   = (short) value; } }

		public  int   Shadow           { get { return shortList[51]; } set { shortList[51]   = (short) value; } }

		/// <summary>
		/// StyleLevel uses the last short slot, 52. It is read by StyleLevelParameter but never
		/// listed in the tooltip.
		/// </summary>
		public  int   StyleLevel       { get { return shortList[52]; } set { shortList[52]   = (short) value; } }

		#region Value

		/// <summary>
		/// Also the resource key that SetTextBlock looks up.
		/// </summary>
		public string Name { get { return stringList[0]; } set { stringList[0] = value; } }

		public string SimulationName { get { return stringList[1]; } set { stringList[1] = value; } }

		#endregion

		/// <summary>
		/// Returns NaN for free cropping, a fixed constant for each named ratio, and RatioCustomA /
		/// RatioCustomB for any other status. With B at 0, the double division yields Infinity or
		/// NaN instead of throwing.
		/// </summary>
		public  double Ratio { get {
					switch (RatioStatus) {
						case RatioType.Rfree:
							return Double.NaN;
						case RatioType.RpaperA4:
							// The A4 ratio is Tool.GetSaftFloat(6) divided by 297.
							return Tool.GetSaftFloat(6) / 297.0;
						case RatioType.R1618:
							return 1.618;
						case RatioType.R11:
							return 1.000;
						case RatioType.R43:
							return 0.75;
						case RatioType.R32:
							return 1.5;
						case RatioType.R169:
							return 0.5625;
						default:
							return RatioCustomA / RatioCustomB;
					}
				} }

		/// <summary>
		/// The three geometry parameters pass a -100..100 slider value to Tool.GetRangeValue with
		/// 0.8..1.2 as the output range. The slider value 0 is the midpoint of the input range.
		/// </summary>
		public  double VerTrapeziaParameter { get { return Tool.GetRangeValue(-100.0, 100.0, VerTrapezia, 0.8, 1.2); } }

		public  double HorTrapeziaParameter { get { return Tool.GetRangeValue(-100.0, 100.0, HorTrapezia, 0.8, 1.2); } }

		public  double SaddleParameter {
			get {
				return Tool.GetRangeValue(-100.0, 100.0, Saddle, 0.8, 1.2);
			}
		}

		/// <summary>
		/// Strength uses 0.5..1.5 as its output range. Center uses 0.0001..0.9999, whose ends stop
		/// short of 0 and 1.
		/// </summary>
		public  double DarkStrengthParameter { get { return Tool.GetRangeValue(-100.0, 100.0, DarkStrength, 0.5, 1.5); } }

		public  double DarkCenterParameter { get { return Tool.GetRangeValue(-100.0, 100.0, DarkCenter, 0.0001, 0.9999); } }

		/// <summary>
		/// Below 100, the 0..10 value from Tool.GetRangeValue is squared and multiplied by -2.
		/// Exactly 100 or more returns the constant 1 instead. Example: if GetRangeValue gives 5
		/// for the default 50, the result is -2 × 25 = -50.
		/// </summary>
		public  double BlurDetailParameter { get { if (BlurDetail < 100) { return -2 * Math.Pow(Tool.GetRangeValue(0.0, 100.0, BlurDetail, 0.0, 10.0), 2.0); } else { return 1; } } }

		/// <summary>
		/// The one-sided sliders (UsmAmount, UsmThreshold, Clarity, Dehaze, Denoise, StyleLevel)
		/// pass 0..100 as the input range. Their output ranges all start at 0.
		/// </summary>
		public  double UsmAmountParameter { get { return Tool.GetRangeValue(0.0, 100.0, UsmAmount, 0.0, 3.0); } }

		public  double UsmThresholdParameter { get { return Tool.GetRangeValue(0.0, 100.0, UsmThreshold, 0.0, 0.05); } }

		public  double ClarityParameter { get { return Tool.GetRangeValue(0.0, 100.0, Clarity, 0.0, 0.5); } }

		public  double SaturationParameter {
			get {
				return Tool.GetRangeValue(-100.0, 100.0, Saturation, -1.0, 1.0);
			}
		}

		/// <summary>
		/// The colour-balance parameters here and below use -0.25..0.25 as the output range,
		/// narrower than the -1..1 used by the saturation and tone parameters.
		/// </summary>
		public  double BalanceGreenMagentaParameter { get { return Tool.GetRangeValue(-100.0, 100.0, BalanceGreenMagenta, -0.25, 0.25); } }

		public  double BalanceBlueYellowParameter { get { return Tool.GetRangeValue(-100.0, 100.0, BalanceBlueYellow, -0.25, 0.25); } }

		public  double SaturationHighlightParameter { get { return Tool.GetRangeValue(-100.0, 100.0, SaturationHighlight, -1.0, 1.0); } }

		public  double SaturationLightParameter { get { return Tool.GetRangeValue(-100.0, 100.0, SaturationLight, -1.0, 1.0); } }

		public  double SaturationDarkParameter { get { return Tool.GetRangeValue(-100.0, 100.0, SaturationDark, -1.0, 1.0); } }

		public  double SaturationShadowParameter { get { return Tool.GetRangeValue(-100.0, 100.0, SaturationShadow, -1.0, 1.0); } }

		public  double SaturationGreenParameter { get { return Tool.GetRangeValue(-100.0, 100.0, SaturationGreen, -1.0, 1.0); } }

		public  double SaturationMagentaParameter { get { return Tool.GetRangeValue(-100.0, 100.0, SaturationMagenta, -1.0, 1.0); } }

		public  double SaturationBlueParameter { get { return Tool.GetRangeValue(-100.0, 100.0, SaturationBlue, -1.0, 1.0); } }

		public  double SaturationYellowParameter { get { return Tool.GetRangeValue(-100.0, 100.0, SaturationYellow, -1.0, 1.0); } }

		public  double GreenMagentaHighlightParameter { get { return Tool.GetRangeValue(-100.0, 100.0, GreenMagentaHighlight, -0.25, 0.25); } }

		public  double BlueYellowHighlightParameter { get { return Tool.GetRangeValue(-100.0, 100.0, BlueYellowHighlight, -0.25, 0.25); } }

		public  double GreenMagentaLightParameter { get { return Tool.GetRangeValue(-100.0, 100.0, GreenMagentaLight, -0.25, 0.25); } }

		public  double BlueYellowLightParameter { get { return Tool.GetRangeValue(-100.0, 100.0, BlueYellowLight, -0.25, 0.25); } }

		public  double GreenMagentaDarkParameter { get { return Tool.GetRangeValue(-100.0, 100.0, GreenMagentaDark, -0.25, 0.25); } }

		public  double BlueYellowDarkParameter { get { return Tool.GetRangeValue(-100.0, 100.0, BlueYellowDark, -0.25, 0.25); } }

		public  double GreenMagentaShadowParameter { get { return Tool.GetRangeValue(-100.0, 100.0, GreenMagentaShadow, -0.25, 0.25); } }

		public  double BlueYellowShadowParameter { get { return Tool.GetRangeValue(-100.0, 100.0, BlueYellowShadow, -0.25, 0.25); } }

		public  double BrightnessParameter {
			get {
				return Tool.GetRangeValue(-100.0, 100.0, Brightness, -1.0, 1.0);
			}
		}

		public  double HighlightParameter {
			get {
				return Tool.GetRangeValue(-100.0, 100.0, Highlight, -1.0, 1.0);
			}
		}

		public  double LightParameter {
			get {
				return Tool.GetRangeValue(-100.0, 100.0, Light, -1.0, 1.0);
			}
		}

		public  double DarkParameter {
			get {
				return Tool.GetRangeValue(-100.0, 100.0, Dark, -1.0, 1.0);
			}
		}

		public  double ShadowParameter { get { return Tool.GetRangeValue(-100.0, 100.0, Shadow, -1.0, 1.0); } }

		public  double LuminanceGreenParameter { get { return Tool.GetRangeValue(-100.0, 100.0, LuminanceGreen, -1.0, 1.0); } }

		public  double LuminanceMagentaParameter { get { return Tool.GetRangeValue(-100.0, 100.0, LuminanceMagenta, -1.0, 1.0); } }

		public  double LuminanceBlueParameter { get { return Tool.GetRangeValue(-100.0, 100.0, LuminanceBlue, -1.0, 1.0); } }

		public  double LuminanceYellowParameter { get { return Tool.GetRangeValue(-100.0, 100.0, LuminanceYellow, -1.0, 1.0); } }

		public  double GreenMagentaGreenParameter { get { return Tool.GetRangeValue(-100.0, 100.0, GreenMagentaGreen, -1.0, 1.0); } }

		public  double BlueYellowGreenParameter { get { return Tool.GetRangeValue(-100.0, 100.0, BlueYellowGreen, -1.0, 1.0); } }

		public  double GreenMagentaMagentaParameter { get { return Tool.GetRangeValue(-100.0, 100.0, GreenMagentaMagenta, -1.0, 1.0); } }

		public  double BlueYellowMagentaParameter { get { return Tool.GetRangeValue(-100.0, 100.0, BlueYellowMagenta, -1.0, 1.0); } }

		public  double GreenMagentaBlueParameter { get { return Tool.GetRangeValue(-100.0, 100.0, GreenMagentaBlue, -1.0, 1.0); } }

		public  double BlueYellowBlueParameter { get { return Tool.GetRangeValue(-100.0, 100.0, BlueYellowBlue, -1.0, 1.0); } }

		public  double GreenMagentaYellowParameter { get { return Tool.GetRangeValue(-100.0, 100.0, GreenMagentaYellow, -1.0, 1.0); } }

		public  double BlueYellowYellowParameter { get { return Tool.GetRangeValue(-100.0, 100.0, BlueYellowYellow, -1.0, 1.0); } }

		/// <summary>
		/// The input range runs from -100 up to Tool.GetSaftInt(2), not to 100, unlike the other
		/// two-sided sliders.
		/// </summary>
		public  double ContrastParameter {
			get {
				return Tool.GetRangeValue(-100.0, Tool.GetSaftInt(2), Contrast, -1.0, 1.0);
			}
		}

		public  double Dehazeparameter { get { return Tool.GetRangeValue(0.0, 100.0, Dehaze, 0.0, 1.0); } }

		/// <summary>
		/// Denoise has the smallest output span, 0..0.003.
		/// </summary>
		public  double DenoiseParameter { get { return Tool.GetRangeValue(0.0, 100.0, Denoise, 0.0, 0.003); } }

		/// <summary>
		/// Black uses -0.02..0.02 as its output range. Clone may replace Black with the photo's
		/// auto figure first.
		/// </summary>
		public  double BlackParameter { get { return Tool.GetRangeValue(-100.0, 100.0, Black, -0.02, 0.02); } }

		/// <summary>
		/// StyleLevel is handed to Tool.GetRangeValue with the input range 0..100 and the output
		/// range 0..1.
		/// </summary>
		public  double StyleLevelParameter { get { return Tool.GetRangeValue(0.0, 100.0, StyleLevel, 0.0, 1.0); } }

		#endregion
	}
}

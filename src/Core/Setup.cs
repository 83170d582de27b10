/*
 * Holds persisted application settings: the UI language, presets, export profiles, cache limits
 * and recent paths. The constructor checks whether a language file exists for the current UI
 * culture and falls back to ENU when it does not. It then builds the default presets through
 * ResetPreset and fills three export profiles. ResetPreset rebuilds the nine built-in presets. It
 * can also keep the existing presets whose names are not among the built-in ones, placing them
 * after the built-ins. DefaultPreset and DefaultPresetIndex index into that list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows;

namespace Zalvovex.Core
{
	[Serializable]
	public class ExportSetup
	{
		public ColorSpace ColorSpace { get; set; }
		public ExportFormat Format { get; set; }
		public int CompressLevel { get; set; }
		public int MaxWidth { get; set; }
		public int MaxHeight { get; set; }
	}

	[Serializable]
	public class Setup
	{
		public int LastVersion { get; set; }
		public int DefaultPresetIndex { get; set; }
		public int MaxCacheDirectoryNumber { get; set; }
		public int BackroundNumber { get; set; }

		private IList<Preset> _PresetList;
		public double CustomA { get; set; }
		public double CustomB { get; set; }

		/// <summary>
		/// LanguageThreeName uses slot 0 and LastSelectPath uses slot 1.
		/// </summary>
		private string[] stringList = new string[4];

		/// <summary>
		/// 記憶 ExportSetup 的地方
		/// </summary>
		public ExportSetup ExportLast { get; set; }
		public ExportSetup ExportCustumA { get; set; }
		public ExportSetup ExportCustumB { get; set; }
		public bool EnableLastDirectory { get; set; }

		private IList<string> _LastDirectory; // 儲存最後使用的檔案路徑
		/// <summary>
		/// Has no setter. The constructor creates the list with room for eight entries.
		/// </summary>
		public IList<string> LastDirectory { get { return _LastDirectory; } }
		public string LanguageThreeName
		{
			get { return stringList[0]; }
			set { stringList[0] = value; }
		}
		public IList<Preset> PresetList
		{
			get { return _PresetList; }
		}

		public Preset DefaultPreset
		{
			// DefaultPresetIndex must be within the current list; ResetPreset sets it to 0, the
			// first built-in preset.
			get { return _PresetList[DefaultPresetIndex]; }
			set { _PresetList[DefaultPresetIndex] = value; }
		}

		public string LastSelectPath
		{
			get { return stringList[1]; }
			set { stringList[1] = value; }
		}


		public Setup()
		{
			// The dictionary is built only to test whether the language file can be loaded, and it
			// is not kept. Only IOException switches to ENU; any other exception leaves the
			// constructor.
			try
			{
				// 假如配置檔的語言不存在
				LanguageThreeName = CultureInfo.CurrentUICulture.ThreeLetterWindowsLanguageName.ToUpper(CultureInfo.InvariantCulture);
				var backRes = new ResourceDictionary
				{
					Source = new Uri(string.Format(CultureInfo.InvariantCulture, "Language/{0}.xaml", LanguageThreeName), UriKind.Relative)
				};
			}
			catch (IOException)
			{ // 找不到語言檔時，無法定義字串，改為給預設值
				LanguageThreeName = "ENU";
			}

			LastVersion = -1;
			BackroundNumber = 4;
			// Called with false, so the current PresetList is not read; this is why the call works
			// while _PresetList is still null.
			ResetPreset(false);
			LastSelectPath = "";
			MaxCacheDirectoryNumber = 80;
			EnableLastDirectory = true;
			_LastDirectory = new List<string>(8);
			CustomA = CustomB = 1;

			// The three profiles differ only in CompressLevel: 65 for the last-used profile, 75
			// for A and 90 for B.
			ExportLast = new ExportSetup();
			ExportCustumA = new ExportSetup();
			ExportCustumB = new ExportSetup();
			ExportCustumA.ColorSpace = ColorSpace.Srgb;
			ExportCustumA.Format = ExportFormat.Jpeg;
			ExportCustumA.CompressLevel = 75;
			ExportCustumA.MaxWidth = 0;
			ExportCustumA.MaxHeight = 0;

			ExportLast.ColorSpace = ColorSpace.Srgb;
			ExportLast.Format = ExportFormat.Jpeg;
			ExportLast.CompressLevel = 65;
			ExportLast.MaxWidth = 0;
			ExportLast.MaxHeight = 0;

			ExportCustumB.ColorSpace = ColorSpace.Srgb;
			ExportCustumB.Format = ExportFormat.Jpeg;
			ExportCustumB.CompressLevel = 90;
			ExportCustumB.MaxWidth = 0;
			ExportCustumB.MaxHeight = 0;
		}

		/// <param name="reserve">假如不存在的預設則保留而不删除</param>
		public void ResetPreset(bool reserve)
		{
			var list = new List<Preset>();
			var fp = new Preset("ps10_pE1") { AutoExposure = true, AutoBlack = true, AutoBrightness = true };
			list.Add(fp);

			// 2nd 調整色調（增強色彩、清晰度）
			var sp = new Preset("ps10_pE2") { AutoExposure = true, AutoBlack = true, AutoBrightness = true, UsmAmount = 15, Saturation = 15 };
			list.Add(sp);

			var tp = new Preset("ps10_pE3") { IsCorrection = false };
			list.Add(tp);

			var fop = new Preset("ps10_pE4") { AutoExposure = true, AutoBlack = true, AutoBrightness = true, SimulationName = "Gray" };
			// Only entry [0,0] of the 3 by 9 table is set; all other entries stay zero.
			var cat = new double[3, 9];
			cat[0, 0] = 1;
			fop.SetCat(cat);
			fop.StyleLevel = 100;
			list.Add(fop);

			var fip = new Preset("ps10_pE5") { AutoExposure = true, AutoBlack = true, AutoBrightness = true, Shadow = -10, Dark = -5, Light = 5, Highlight = 10, BlueYellowShadow = -15, BlueYellowDark = -5, BlueYellowLight = 5, BlueYellowHighlight = 10 };
			list.Add(fip);

			var sixp = new Preset("ps10_pE6") { AutoExposure = true, AutoBlack = true, AutoBrightness = true, Saturation = -25, BalanceBlueYellow = 25, BalanceGreenMagenta = 25, DarkStrength = -100, DarkCenter = -50, Dark = -10, Light = -20, Highlight = -40, BlueYellowBlue = 30, GreenMagentaGreen = 30 };
			list.Add(sixp);

			var sevenp = new Preset("ps10_pE7") { AutoExposure = true, AutoBlack = true, AutoBrightness = true, Dark = 10, Light = 20, Highlight = 40, GreenMagentaLight = -50, GreenMagentaHighlight = -50, GreenMagentaYellow = 50, GreenMagentaMagenta = 50 };
			list.Add(sevenp);

			var eightp = new Preset("ps10_pE8") { AutoExposure = true, AutoBlack = true, AutoBrightness = true, Saturation = 25, BalanceBlueYellow = -15, BalanceGreenMagenta = -15, BlueYellowBlue = 15, BlueYellowYellow = -15, GreenMagentaGreen = 15, GreenMagentaMagenta = -15 };
			list.Add(eightp);

			var ninep = new Preset("ps10_pE9") { AutoExposure = true, AutoBlack = true, AutoBrightness = true, Saturation = -25, BalanceBlueYellow = 15, BalanceGreenMagenta = 15, BlueYellowBlue = -15, BlueYellowYellow = 15, GreenMagentaGreen = -15, GreenMagentaMagenta = 15 };
			list.Add(ninep);

			DefaultPresetIndex = 0;
			// For each built-in preset, the first current preset with the same name is removed,
			// and the remainder is appended. For example, [ps10_pE1, Mine] becomes the nine
			// built-ins followed by Mine.
			if (reserve)
			{
				foreach (var item in list)
				{
					for (int i = 0; i < PresetList.Count; i++)
					{
						// The comparison is ordinal and case-sensitive, and break means only the
						// first match is removed.
						if (item.Name.Equals(PresetList[i].Name))
						{
							PresetList.RemoveAt(i);
							break;
						}
					}
				}
				list.AddRange(PresetList);
			}

			// Ids are refreshed on the kept presets too, not only on the new ones.
			foreach (var item in list)
			{
				item.UpdateId();
			}
			// The list is replaced rather than changed in place, so code still holding the old
			// PresetList does not see the result.
			_PresetList = list;
		}
	}
}

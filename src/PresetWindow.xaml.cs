using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Zalvovex.Core;

namespace Zalvovex
{
    /// <summary>
    /// Manages Macro.Single.PresetList: the default preset, user presets made from the selected
    /// photo (added, renamed, deleted) and the restore of the built-in presets.
    /// </summary>
    public partial class PresetWindow : Window
    {
        MainWindow parentWindow;

        public PresetWindow(MainWindow ownerWindow)
        {
            InitializeComponent();
            Owner = ownerWindow;
            parentWindow = ownerWindow;
            LoadList(Macro.Single.DefaultPresetIndex);
        }

        /// <summary>
        /// Rebuilds the list from PresetList and selects the item at index, or the last one when
        /// index is past the end. The default preset is shown in bold.
        /// </summary>
        private void LoadList(int index)
        {
            PresetListBox.Items.Clear();
            for (int i = 0; i < Macro.Single.PresetList.Count; i++)
            {
                Preset p = Macro.Single.PresetList[i];
                TextBlock tb = new TextBlock();
                p.SetTextBlock(tb);
                if (i == Macro.Single.DefaultPresetIndex)
                {
                    tb.FontWeight = FontWeights.Bold;
                }
                PresetListBox.Items.Add(new ListBoxItem { Content = tb, ToolTip = p.CreateToolTip(), Tag = p });
            }
            PresetListBox.SelectedIndex = Math.Min(index, PresetListBox.Items.Count - 1);
            UpdateButtons();
        }

        private Preset SelectedPreset
        {
            get { return PresetListBox.SelectedItem == null ? null : (PresetListBox.SelectedItem as ListBoxItem).Tag as Preset; }
        }

        /// <summary>
        /// Built-in presets are named by a string resource key (as Preset.SetTextBlock tells them
        /// apart); only the others are the user's, and only those can be renamed or deleted.
        /// </summary>
        private bool IsUserPreset(Preset p)
        {
            return p != null && !Application.Current.Resources.Contains(p.Name);
        }

        private void UpdateButtons()
        {
            bool hasName = !string.IsNullOrWhiteSpace(NameTextBox.Text);
            DefaultButton.IsEnabled = PresetListBox.SelectedIndex >= 0 && PresetListBox.SelectedIndex != Macro.Single.DefaultPresetIndex;
            DeleteButton.IsEnabled = IsUserPreset(SelectedPreset);
            RenameButton.IsEnabled = hasName && IsUserPreset(SelectedPreset);
            AddButton.IsEnabled = hasName && parentWindow.SelectedThumbnail != null;
        }

        public void PresetSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateButtons();
        }

        public void NameTextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateButtons();
        }

        public void DefaultClick(object sender, RoutedEventArgs e)
        {
            Macro.Single.DefaultPresetIndex = PresetListBox.SelectedIndex;
            LoadList(PresetListBox.SelectedIndex);
        }

        /// <summary>
        /// The default index follows the list: deleting the default preset makes the first one the
        /// default, and deleting one before it moves it up by one.
        /// </summary>
        public void DeleteClick(object sender, RoutedEventArgs e)
        {
            int index = PresetListBox.SelectedIndex;
            Macro.Single.PresetList.RemoveAt(index);
            if (Macro.Single.DefaultPresetIndex == index)
            {
                Macro.Single.DefaultPresetIndex = 0;
            }
            else if (Macro.Single.DefaultPresetIndex > index)
            {
                Macro.Single.DefaultPresetIndex--;
            }
            LoadList(index);
        }

        /// <summary>
        /// Built-in presets come back at the front and become the default; user presets are kept
        /// after them.
        /// </summary>
        public void RestoreClick(object sender, RoutedEventArgs e)
        {
            Macro.Single.ResetPreset(true);
            LoadList(0);
        }

        /// <summary>
        /// The new preset holds the selected photo's current settings under the typed name.
        /// </summary>
        public void AddClick(object sender, RoutedEventArgs e)
        {
            Preset p = parentWindow.SelectedThumbnail.Photo.CreatePreset();
            p.Name = NameTextBox.Text.Trim();
            // Presets carry no geometry: the default preset and a history's first step are used whole.
            p.Rotate = 0;
            p.CropX = p.CropY = 0;
            p.CropW = p.CropH = 1;
            p.UpdateId();
            Macro.Single.PresetList.Add(p);
            NameTextBox.Text = null;
            LoadList(Macro.Single.PresetList.Count - 1);
        }

        public void RenameClick(object sender, RoutedEventArgs e)
        {
            Preset p = SelectedPreset;
            p.Name = NameTextBox.Text.Trim();
            p.UpdateId();
            NameTextBox.Text = null;
            LoadList(PresetListBox.SelectedIndex);
        }

        public void CloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public void WindowKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                CloseClick(null, null);
                e.Handled = true;
            }
        }
    }
}

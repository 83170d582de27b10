/*
 * A dialog for choosing which photos to export, with what color space, format, JPEG compression
 * and maximum size, and into which folder. After the first render a background thread polls the
 * main window every 200 ms on its dispatcher until the main window's load thread has finished.
 * Each poll copies newly visible thumbnails into the selected or unselected panel and suggests an
 * Export folder. Clicking a thumbnail moves it between the two panels, the bulk buttons do the
 * same by filter, and RefreshNumber keeps the counts and button states in step. Preset buttons
 * fill the controls, and CheckFormat writes the controls back into custom setup A or B while one
 * is active, and into ExportLast on export.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Zalvovex.Core;

namespace Zalvovex {
    public partial class ExportWindow : Window {
        MainWindow parentWindow;
        /// <summary>
        /// Which custom setup the controls stand for: 1 for A, 2 for B, 0 for a fixed preset or
        /// none. CheckFormat uses it to decide where edits are saved.
        /// </summary>
        int lastClickFormat;

        public ExportWindow(MainWindow ownerWindow) {
            InitializeComponent();
            this.Owner = ownerWindow;
            parentWindow = ownerWindow;
            // Three quarters of the owner, but at least 800 by 600; an owner 1600 wide gives 1200,
            // one 900 wide gives 800.
            Width = Math.Max(ownerWindow.ActualWidth * 0.75, 800);
            Height = Math.Max(ownerWindow.ActualHeight * 0.75, 600);
            // For Macro.Ver 1 or 2, all three saved setups are forced to ProPhoto RGB JPEG before
            // the controls load from ExportLast, which matches WindowLoaded hiding the color space
            // and format groups.
            if (Macro.Ver == 1 || Macro.Ver == 2) {
                Macro.Single.ExportLast.ColorSpace = Macro.Single.ExportCustumA.ColorSpace = Macro.Single.ExportCustumB.ColorSpace = ColorSpace.ProRgb;
                Macro.Single.ExportLast.Format = Macro.Single.ExportCustumA.Format = Macro.Single.ExportCustumB.Format = ExportFormat.Jpeg;
            }
            SetExportFormat(Macro.Single.ExportLast);
        }


        void WindowLoaded(object sender, RoutedEventArgs e) {
            if (Macro.Ver == 1 || Macro.Ver == 2) {
                ColorSpaceGroupBox.Visibility = System.Windows.Visibility.Collapsed;
                FormatGroupBox.Visibility = System.Windows.Visibility.Collapsed;
                ((CompressLevelText.Parent as Panel).Children).Remove(CompressLevelText);
                ((CompressLevel.Parent as Panel).Children).Remove(CompressLevel);
                // A WPF element can belong to only one parent panel at a time, so both were
                // removed from their old panel just above before being added here.
                SizeGrid.Children.Add(CompressLevelText);
                SizeGrid.Children.Add(CompressLevel);
                PrintButton.Visibility = System.Windows.Visibility.Collapsed;
                CollectButton.Visibility = System.Windows.Visibility.Collapsed;
                ButtonPanel.Rows = 2;
            }
        }


        /// <summary>
        /// Runs on a background thread at below-normal priority, so it cannot keep the process
        /// alive. All UI work happens inside a synchronous Dispatcher.Invoke on the main window's
        /// dispatcher, followed by a 200 ms sleep. isEnd is read at the start of a pass, so one
        /// full pass still runs after the load thread ends and picks up the last thumbnails.
        /// </summary>
        void ExportWindowContentRendered(object sender, EventArgs e) {
            new System.Threading.Thread(() => {
                // Holds the full paths already copied, so each thumbnail is added once even though
                // every pass rescans all groups.
                HashSet<string> addedFileNames = new HashSet<string>();
                bool isEnd = false;
                do {
                    parentWindow.Dispatcher.Invoke(DispatcherPriority.Send, new Action(() => {
                        isEnd = parentWindow.LoadThread == null || !parentWindow.LoadThread.IsAlive;
                        foreach (TargetPanel panel in parentWindow.GroupStack.Children) {
                            foreach (Thumbnail thumb in panel.ContPanel.Children) {
                                // Hidden thumbnails are skipped in this pass but can be added in a
                                // later one if they become visible.
                                if (thumb.Visibility == Visibility.Visible && !addedFileNames.Contains(thumb.Photo.Info.FullName)) {
                                    addedFileNames.Add(thumb.Photo.Info.FullName);
                                    ExportThumb eThumb = new ExportThumb(thumb);
                                    eThumb.MouseDown += ExportThumbMouseDown;
                                    if (parentWindow.SelectedThumbnail == thumb) {
                                        // A selected thumbnail carries the shadow.
                                        eThumb.Effect = Macro.Shadow;
                                        SelectedPanel.Children.Add(eThumb);
                                    }
                                    else {
                                        UnSelectedPanel.Children.Add(eThumb);
                                    }
                                    // A folder is suggested only while the box is empty, so the
                                    // first thumbnail added decides it and a path already entered
                                    // is kept.
                                    if (string.IsNullOrEmpty(ExportDirectoryTextBox.Text)) {
                                        string dir = System.IO.Path.GetDirectoryName(thumb.Photo.Info.FullName);
                                        // Tries Export, then Export(1), Export(2) and so on next
                                        // to the photo. It takes the first folder that is missing
                                        // or holds no file that Tool.GetTypeByFileName recognises.
                                        // For example, if Export holds a JPEG and Export(1) does
                                        // not exist, Export(1) is chosen. If every candidate is
                                        // taken, the box stays empty and the next thumbnail tries
                                        // again.
                                        for (int i = 0; i < 56789; i++) {
                                            string newDir = i == 0 ? dir + @"\Export" : dir + @"\Export(" + i + ")";
                                            bool hasExport = false;
                                            if (Directory.Exists(newDir)) {
                                                foreach (FileInfo file in new DirectoryInfo(newDir).EnumerateFiles()) {
                                                    if (Tool.GetTypeByFileName(file.Name) != PhotoFileType.None) {
                                                        hasExport = true;
                                                        break;
                                                    }
                                                }
                                            }
                                            if (!hasExport) {
                                                ExportDirectoryTextBox.Text = newDir;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // Counts are refreshed once per pass, after all new thumbnails are placed.
                        RefreshNumber();
                    }));
                    System.Threading.Thread.Sleep(200);
                } while (!isEnd);
            }){IsBackground=true, Priority=System.Threading.ThreadPriority.BelowNormal}.Start();
        }


        /// <summary>
        /// Any color space other than sRGB or Adobe RGB shows as ProPhoto, and any format other
        /// than the two TIFFs shows as JPEG.
        /// </summary>
        void SetExportFormat(ExportSetup es) {
            switch (es.ColorSpace) {
                case ColorSpace.Srgb: sRGBRadio.IsChecked = true; break;
                case ColorSpace.AdobeRgb: adobeRGBRadio.IsChecked = true; break;
                default: prophotoRGBRadio.IsChecked = true; break;
            }
            switch (es.Format) {
                case ExportFormat.Tiff8: tiff8Radio.IsChecked = true; break;
                case ExportFormat.Tiff16: tiff16Radio.IsChecked = true; break;
                default: jpeg8Radio.IsChecked = true; break;
            }
            CompressLevel.SetValue(es.CompressLevel);
            ExportMaxWidth.SetValue(es.MaxWidth, false);
            ExportMaxHeight.SetValue(es.MaxHeight, false);
        }


        /// <summary>
        /// The edited and rating counts cover only unselected thumbnails, because the filter
        /// buttons move thumbnails out of that panel. A thumbnail can count as both edited and
        /// rated, and ratings other than 1 to 3 are not counted. Export is enabled only while at
        /// least one thumbnail is selected.
        /// </summary>
        void RefreshNumber() {
            int count = UnSelectedPanel.Children.Count;
            int n1 = 0, n2 = 0, n3 = 0, e = 0;
            foreach (ExportThumb thumb in UnSelectedPanel.Children) {
                if (thumb.SourceThumb.Photo.ConfigInfo.IsEdited) {
                    e++;
                }
                switch (thumb.SourceThumb.Photo.ConfigInfo.RA) {
                    case 1: n1++; break;
                    case 2: n2++; break;
                    case 3: n3++; break;
                }
            }
            Unselected.Text = " (" + count + ")";
            UnselectedButton.IsEnabled = count != 0;
            Edited.Text = " (" + e + ")";
            EditedButton.IsEnabled = e != 0;
            Rate1.Text = " (" + n1 + ")";
            Rate1Button.IsEnabled = n1 != 0;
            Rate2.Text = " (" + n2 + ")";
            Rate2Button.IsEnabled = n2 != 0;
            Rate3.Text = " (" + n3 + ")";
            Rate3Button.IsEnabled = n3 != 0;
            count = SelectedPanel.Children.Count;
            Selected.Text = " (" + count + ")";
            SelectedButton.IsEnabled = ExportButton.IsEnabled = count != 0;
        }


        public void ExportWebClick(object sender, RoutedEventArgs e) {
            // CheckFormat runs first so that edits made while custom A or B was active are saved
            // to it before the preset overwrites the controls. lastClickFormat is then cleared so
            // later edits do not go into a custom setup.
            CheckFormat();
            lastClickFormat = 0;
            sRGBRadio.IsChecked = true;
            jpeg8Radio.IsChecked = true;
            CompressLevel.SetValue(60);
            ExportMaxWidth.SetValue(800, false);
            ExportMaxHeight.SetValue(800, false);
        }


        public void ExportScreenClick(object sender, RoutedEventArgs e) {
            CheckFormat();
            lastClickFormat = 0;
            sRGBRadio.IsChecked = true;
            jpeg8Radio.IsChecked = true;
            CompressLevel.SetValue(75);
            // The size comes from this window's layout slot less 120 units on each axis, converted
            // by Tool.GetPhysicsSize; a slot 1200 wide passes 1080.
            Rect slot = LayoutInformation.GetLayoutSlot(this);
            int width = Tool.GetPhysicsSize(slot.Width - 120);
            int height = Tool.GetPhysicsSize(slot.Height - 120);
            ExportMaxWidth.SetValue(width, false);
            ExportMaxHeight.SetValue(height, false);
        }


        public void ExportPrintClick(object sender, RoutedEventArgs e) {
            CheckFormat();
            lastClickFormat = 0;
            adobeRGBRadio.IsChecked = true;
            tiff16Radio.IsChecked = true;
            CompressLevel.SetValue(95);
            ExportMaxWidth.SetValue(0, false);
            ExportMaxHeight.SetValue(0, false);
        }


        /// <summary>
        /// Unlike the other fixed presets, this one leaves the compression level as it was.
        /// </summary>
        public void ExportCollectClick(object sender, RoutedEventArgs e) {
            CheckFormat();
            lastClickFormat = 0;
            prophotoRGBRadio.IsChecked = true;
            tiff16Radio.IsChecked = true;
            ExportMaxWidth.SetValue(0, false);
            ExportMaxHeight.SetValue(0, false);
        }


        /// <summary>
        /// Saves the controls into whichever custom setup was active, which may be A itself, then
        /// marks A active and shows its stored values.
        /// </summary>
        public void ExportCustomAClick(object sender, RoutedEventArgs e) {
            CheckFormat();
            lastClickFormat = 1;
            SetExportFormat(Macro.Single.ExportCustumA);
        }


        public void ExportCustomBClick(object sender, RoutedEventArgs e) {
            CheckFormat();
            lastClickFormat = 2;
            SetExportFormat(Macro.Single.ExportCustumB);
        }


        /// <summary>
        /// With es null, the target is the custom setup named by lastClickFormat; with no custom
        /// setup active, nothing is written.
        /// </summary>
        void CheckFormat(ExportSetup es = null) {
            if (es == null) {
                switch (lastClickFormat) {
                    case 1: es = Macro.Single.ExportCustumA; break;
                    case 2: es = Macro.Single.ExportCustumB; break;
                    default: es = null; break;
                }
            }
            if (es != null) {
                if (sRGBRadio.IsChecked) {
                    es.ColorSpace = ColorSpace.Srgb;
                }
                else if (adobeRGBRadio.IsChecked) {
                    es.ColorSpace = ColorSpace.AdobeRgb;
                }
                else {
                    es.ColorSpace = ColorSpace.ProRgb;
                }
                // If no format radio is checked, the setup keeps its old format.
                if (jpeg8Radio.IsChecked) {
                    es.Format = ExportFormat.Jpeg;
                }
                else if (tiff8Radio.IsChecked) {
                    es.Format = ExportFormat.Tiff8;
                }
                else if (tiff16Radio.IsChecked) {
                    es.Format = ExportFormat.Tiff16;
                }
                // The int casts truncate toward zero, so 59.7 is stored as 59.
                es.CompressLevel = (int)CompressLevel.DoubleValue;
                es.MaxWidth = (int)ExportMaxWidth.DoubleValue;
                es.MaxHeight = (int)ExportMaxHeight.DoubleValue;
            }
        }


        /// <summary>
        /// Toggles a thumbnail between the panels and gives it the shadow only while it is
        /// selected. The bulk buttons also call this directly with a null event, so the event
        /// argument must stay unused.
        /// </summary>
        public void ExportThumbMouseDown(object sender, MouseButtonEventArgs e) {
            ExportThumb thumb = sender as ExportThumb;
            if (thumb.Parent == SelectedPanel) {
                SelectedPanel.Children.Remove(thumb);
                thumb.Effect = null;
                UnSelectedPanel.Children.Add(thumb);
            }
            else {
                UnSelectedPanel.Children.Remove(thumb);
                thumb.Effect = Macro.Shadow;
                SelectedPanel.Children.Add(thumb);
            }
            thumb.BringIntoView();
            RefreshNumber();
        }


        public void UnselectedButtonClick(object sender, RoutedEventArgs e) {
            // Iterates backwards because each call removes the child at i from this panel; a
            // forward loop would skip the child after each one moved.
            for (int i = UnSelectedPanel.Children.Count - 1; i >= 0; i--) {
                ExportThumbMouseDown(UnSelectedPanel.Children[i], null);
            }
            RefreshNumber();
        }


        public void Rate1ButtonClick(object sender, RoutedEventArgs e) {
            for (int i = UnSelectedPanel.Children.Count - 1; i >= 0; i--) {
                // Moves only unselected thumbnails rated 1; the rate 2 and rate 3 buttons below
                // repeat this for their own ratings.
                if ((UnSelectedPanel.Children[i] as ExportThumb).SourceThumb.Photo.ConfigInfo.RA == 1) {
                    ExportThumbMouseDown(UnSelectedPanel.Children[i], null);
                }
            }
            RefreshNumber();
        }


        public void Rate2ButtonClick(object sender, RoutedEventArgs e) {
            for (int i = UnSelectedPanel.Children.Count - 1; i >= 0; i--) {
                if ((UnSelectedPanel.Children[i] as ExportThumb).SourceThumb.Photo.ConfigInfo.RA == 2) {
                    ExportThumbMouseDown(UnSelectedPanel.Children[i], null);
                }
            }
            RefreshNumber();
        }


        public void Rate3ButtonClick(object sender, RoutedEventArgs e) {
            for (int i = UnSelectedPanel.Children.Count - 1; i >= 0; i--) {
                if ((UnSelectedPanel.Children[i] as ExportThumb).SourceThumb.Photo.ConfigInfo.RA == 3) {
                    ExportThumbMouseDown(UnSelectedPanel.Children[i], null);
                }
            }
            RefreshNumber();
        }


        public void EditedButtonClick(object sender, RoutedEventArgs e) {
            for (int i = UnSelectedPanel.Children.Count - 1; i >= 0; i--) {
                // Moves every unselected thumbnail marked as edited, whatever its rating.
                if ((UnSelectedPanel.Children[i] as ExportThumb).SourceThumb.Photo.ConfigInfo.IsEdited) {
                    ExportThumbMouseDown(UnSelectedPanel.Children[i], null);
                }
            }
            RefreshNumber();
        }


        public void SelectedButtonClick(object sender, RoutedEventArgs e) {
            // Sends every selected thumbnail back to the unselected panel, again looping backwards
            // because each move removes a child.
            for (int i = SelectedPanel.Children.Count - 1; i >= 0; i--) {
                ExportThumbMouseDown(SelectedPanel.Children[i], null);
            }
            RefreshNumber();
        }


        public void ExportWindowKeyDown(object sender, KeyEventArgs e) {
            // Escape closes the window as Cancel does, so DialogResult stays unset.
            if (e.Key == Key.Escape) {
                CancelButtonClick(null, null);
                e.Handled = true;
            }
        }


        public void CancelButtonClick(object sender, RoutedEventArgs e) {
            Close();
        }


        public void ExportSizeMouseLeave(object sender, MouseEventArgs e) {
            Keyboard.Focus(EmptyBox);
        }


        /// <summary>
        /// Compression applies only to JPEG, so for either TIFF format the slider is disabled and
        /// it and its label are dimmed to 40 percent.
        /// </summary>
        public void FormatRadioChecked(object sender, RoutedEventArgs e) {
            if (tiff8Radio.IsChecked || tiff16Radio.IsChecked) {
                CompressLevel.IsEnabled = false;
                CompressLevelText.Opacity = CompressLevel.Opacity = 0.4;
            }
            else {
                CompressLevel.IsEnabled = true;
                CompressLevelText.Opacity = CompressLevel.Opacity = 1;
            }
        }


        public void WindowClosed(object sender, EventArgs e) {
            // Runs on every close, so even Cancel or Escape keeps the edits made to custom A or B.
            CheckFormat();
        }


        public void SelectExportDirectoryClick(object sender, RoutedEventArgs e) {
            using (System.Windows.Forms.FolderBrowserDialog fd = new System.Windows.Forms.FolderBrowserDialog()) {
                fd.ShowNewFolderButton = true;
                fd.Description = Tool.GetStr("SelectExportDir");
                // Starts in the last selected path; cancelling leaves the text box unchanged, and
                // focus returns to this window afterwards.
                fd.SelectedPath = Macro.Single.LastSelectPath;
                if (fd.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                    ExportDirectoryTextBox.Text = fd.SelectedPath;
                }
                Keyboard.Focus(this);
            }
        }


        public void ExportClick(object sender, RoutedEventArgs e) {
            try {
                // A newly created folder is also added under its parent in the main window's
                // folder tree, when that parent node is found there.
                if (!Directory.Exists(ExportDirectoryTextBox.Text)) {
                    Directory.CreateDirectory(ExportDirectoryTextBox.Text);
                    DirectoryInfo info = new DirectoryInfo(ExportDirectoryTextBox.Text);
                    TreeViewItem parentItem = parentWindow.GetDirectoryItem(info.Parent);
                    if (parentItem != null) {
                        parentWindow.AddItem(parentItem.Items, "FolderBrush", info.Name, false, info);
                    }
                }
                // Writing and deleting a test file checks that the folder is writable before
                // anything is saved or closed.
                Tool.WriteObject(ExportDirectoryTextBox.Text + @"\test.ojs", "test content");
                File.Delete(ExportDirectoryTextBox.Text + @"\test.ojs");
                // Only after the test succeeds are the controls saved into ExportLast and the
                // dialog closed with DialogResult true.
                CheckFormat(Macro.Single.ExportLast);
                DialogResult = true;
                Close();
            }
            catch (Exception ex) {
                // The test file name is stripped from the message, and the dialog stays open so
                // the user can pick another folder.
                string error = ex.Message.Replace(@"\test.ojs", null);
                Tool.ShowMessage(Tool.GetStr("ExportDirError") + ExportDirectoryTextBox.Text + "\n\n" + error);
            }
        }
    }
}

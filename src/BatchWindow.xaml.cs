/*
 * Counts and previews the main window's edited and rejected photos, and reports the on-disk cache.
 * UpdateView walks every Thumbnail in each TargetPanel of the main window's GroupStack, then scans
 * the subdirectories of Macro.CachePath for their number and size. Each click handler changes
 * thumbnails, photo files or cache directories and then calls UpdateView again, so the counts and
 * previews match the new state. The cache limit chosen on the slider is stored only when the
 * window closes.
 */
using Zalvovex.Core;
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Zalvovex
{
    public partial class BatchWindow:Window
    {
        public BatchWindow(Window ownerWindow)
        {
            InitializeComponent();
            Owner = ownerWindow;
            MaxCacheNumberSlider.SetValue(Macro.Single.MaxCacheDirectoryNumber);
            UpdateView();
        }

        #region 进入时获取浏览图片中的修改照片文件，显示出来
        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // On Macro.Ver 1 or 2 the whole cache group is collapsed, though UpdateView still
            // fills the slider and size text.
            if (Macro.Ver == 1 || Macro.Ver == 2) {
                CacheGroupBox.Visibility=Visibility.Collapsed;//缓存部分折叠
            }
        }
        private void UpdateView() {

            MainWindow win = Application.Current.MainWindow as MainWindow;
            int editNumber= 0;
            int rejectedNumber= 0;
            EditedPanel.Children.Clear();
            RejectedPanel.Children.Clear();
            foreach(TargetPanel group in win.GroupStack.Children) {
                foreach(Thumbnail tn in group.ContPanel.Children) {
                    //加载修改的图片
                    if(!tn.Photo.ConfigInfo.IsEmpty) {
                        // Only the first seven matches get a preview, but the counter keeps going,
                        // so the number shown is the full count; an edited photo with a negative
                        // RA appears in both panels.
                        if (editNumber < 7) {
                            Image image = new Image();
                            image.Source = tn.SelectableImage.Source;
                            image.Effect = Macro.LastDirectoryShadowEffect;
                            image.Width = image.Height = Macro.ThumbnailWidth / 2;
                            image.Margin = new Thickness(6);
                            image.VerticalAlignment = VerticalAlignment.Center;
                            image.HorizontalAlignment = HorizontalAlignment.Center;
                            image.Effect = Macro.LastDirectoryShadowEffect;
                            EditedPanel.Children.Add(image);
                        }
                        editNumber++;
                    }
                    //加载淘汰的图片
                    if (tn.Photo.ConfigInfo.RA < 0) {
                        if (rejectedNumber < 7) {
                            Image image = new Image();
                            image.Source = tn.SelectableImage.Source;
                            image.Effect = Macro.LastDirectoryShadowEffect;
                            image.Width = image.Height = Macro.ThumbnailWidth / 2;
                            image.Margin = new Thickness(6);
                            image.VerticalAlignment = VerticalAlignment.Center;
                            image.HorizontalAlignment = HorizontalAlignment.Left;
                            RejectedPanel.Children.Add(image);
                        }
                        rejectedNumber++;
                    }
                }
            }

            // With zero matches the action button is disabled, so neither action can start on an
            // empty set.
            ResetButton.IsEnabled = editNumber > 0;
            RejectButton.IsEnabled = rejectedNumber > 0;
            EditedNumber.Text = "(" + editNumber + ")";
            RejectNumber.Text = "(" + rejectedNumber + ")";



            long sum = 0;
            int directoryNumber = 0;
            // Directories are scanned in parallel, so the shared total and count are updated with
            // Interlocked; only subdirectories whose names parse as hexadecimal integers are
            // counted.
            Parallel.ForEach(new DirectoryInfo(Macro.CachePath).EnumerateDirectories(), (DirectoryInfo dir) => {
                int dirName;
                if (int.TryParse(dir.Name, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out dirName)) {
                    // If listing a directory's files throws, the catch leaves that directory out
                    // of both the count and the size.
                    try {
                        FileInfo[] fs = dir.GetFiles();
                        long size=0;
                        foreach (FileInfo file in fs) {
                            // Each file is rounded up to whole 4096-byte blocks, e.g. a 5000-byte
                            // file counts as 2 blocks or 8192 bytes, and an empty file as 0.
                            size += (long)Math.Ceiling(file.Length / 4096.0) * 4096;
                        }
                        Interlocked.Increment(ref directoryNumber);
                        Interlocked.Add(ref sum, size);
                    }
                    catch { }
                }
            });
            MaxCacheNumberSlider.AutoPoint = directoryNumber;
            MaxCacheNumberSlider.ToolTip = Tool.GetStr("CacheDirectoryNumber")+directoryNumber;
            // The byte total is divided by 1024 and then by the value Tool.GetSaftInt(8) returns,
            // then rounded up and formatted with the invariant culture.
            OccupyingSpaceText.Text = ((int)Math.Ceiling(sum / 1024.0 / Tool.GetSaftInt(8))).ToString(CultureInfo.InvariantCulture) + " MB";
        }
        #endregion

        /// <summary>
        /// Runs in two passes: the first clears TN on every thumbnail, marks it edited and writes
        /// its config, with no catch around that write; after the main window refreshes its target
        /// panels, the second resets each thumbnail whose config is still not empty and saves it,
        /// ignoring write failures.
        /// </summary>
        public void ClearEditedClick(object sender, RoutedEventArgs e) {
            MainWindow win = Application.Current.MainWindow as MainWindow;
            foreach (TargetPanel group in win.GroupStack.Children) {
                foreach (Thumbnail tn in group.ContPanel.Children) {
                    tn.Photo.ConfigInfo.TN = null;
                    tn.SetEdited();
                    Tool.WriteConfigFile(tn.Photo);
                }
            }
            win.UpdateTargetPanel();
            foreach(TargetPanel group in win.GroupStack.Children) {
                foreach(Thumbnail tn in group.ContPanel.Children) {
                    if (!tn.Photo.ConfigInfo.IsEmpty) {
                        tn.Reset();
                        try {
                            Tool.WriteConfigFile(tn.Photo);
                        }
                        catch { }
                    }
                }
            }
            UpdateView();
        }
        /// <summary>
        /// Each group is walked from its last index down so that RemoveAt does not shift thumbnails
        /// not yet visited; for a negative RA the photo file and any config file are deleted before
        /// the thumbnail is removed.
        /// </summary>
        public void DeleteRejectClick(object sender, RoutedEventArgs e) {
            MainWindow win = Application.Current.MainWindow as MainWindow;
            try {
                Tool.WriteConfigFile(null);
                foreach(TargetPanel group in win.GroupStack.Children) {
                    for(int i = group.ContPanel.Children.Count - 1; i >= 0; i--) {
                        Thumbnail tn= group.ContPanel.Children[i] as Thumbnail;
                        if (tn.Photo.ConfigInfo.RA < 0) {
                            File.Delete(tn.Photo.Info.FullName);
                            if (File.Exists(tn.Photo.Info.ConfigName)) {
                                File.Delete(tn.Photo.Info.ConfigName);
                            }
                            group.ContPanel.Children.RemoveAt(i);
                        }
                    }
                }
                UpdateView();
            }
            catch (Exception ex) {
                Tool.ShowMessage(ex.Message);
            }
        }
        public void ClearCacheClick(object sender, RoutedEventArgs e) {
            MainWindow win=Application.Current.MainWindow as MainWindow;
            // Every cache subdirectory is deleted recursively, whatever its name, except the one
            // whose full path plus a trailing backslash equals the main window's CachePathName;
            // failures are skipped.
            Parallel.ForEach(new DirectoryInfo(Macro.CachePath).EnumerateDirectories(), (DirectoryInfo dir) => {
                try {
                    if (!(dir.FullName + "\\").Equals(win.CachePathName)) {
                        dir.Delete(true);
                    }
                }
                catch { }
            });
            UpdateView();
        }
        public void ChangeDirectoryClick(object sender, RoutedEventArgs e) {

        }

        public void CloseClick(object sender, RoutedEventArgs e) {
            Close();
        }
        
        public void BatchWindowKeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Escape || e.Key == Key.Enter) {
                CloseClick(null, null);
                e.Handled = true;
            }
        }
        public void WindowClosed(object sender, EventArgs e) {
            // The slider value is truncated to an int; only a real change is stored and followed
            // by Tool.CheckCacheNumber.
            if(Macro.Single.MaxCacheDirectoryNumber != (int)MaxCacheNumberSlider.DoubleValue) {
                Macro.Single.MaxCacheDirectoryNumber = (int)MaxCacheNumberSlider.DoubleValue;
                Tool.CheckCacheNumber();
            }
        }
    }
}

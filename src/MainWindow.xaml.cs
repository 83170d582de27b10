using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using Zalvovex.Core;

namespace Zalvovex
{
    /// <summary>
    /// MainWindow.xaml 
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Binding

        /// <summary>
        /// 当前选中的缩略图
        /// </summary>
        public Thumbnail SelectedThumbnail
        {
            get { return selectedObject as Thumbnail; }
        }

        /// <summary>
        /// 当前选中的文件夹
        /// </summary>
        public TargetPanel SelectedTargetPanel
        {
            get { return selectedObject as TargetPanel; }
        }

        /// <summary>
        /// 当前鼠标高亮的缩略图
        /// </summary>
        public Thumbnail PreselectedThumbnail
        {
            get { return preselectedObject as Thumbnail; }
        }

        /// <summary>
        /// 获取可选择对象
        /// </summary>
        public static ISelectable GetSelectableParent(FrameworkElement ele)
        {
            ISelectable selectableItem = null;
            for (int i = 0; i < 2; i++)
            {
                selectableItem = ele as ISelectable;
                if (selectableItem != null)
                {
                    break;
                }
                ele = (ele.Parent as FrameworkElement);
            }
            return selectableItem;
        }

        #endregion
        #region Mouse Event

        /// <summary>
        /// 鼠标移动时产生的效果
        /// </summary>
        public void MouseMoveMethod(object sender, MouseEventArgs e)
        {
            ExactImage thumbnailView = sender as ExactImage;
            Canvas thumbnail = thumbnailView.Parent as Canvas;
            Point position = e.GetPosition(thumbnailView);
            ISelectable currentItem = GetSelectableParent(thumbnail.Parent as FrameworkElement);
            // The pointer must be more than 2 units inside the right and bottom edges before the
            // item is preselected. Further moves over the same item do nothing.
            if (preselectedObject != currentItem && position.Y < (thumbnailView.Height - 2) && position.X < (thumbnailView.Width - 2))
            {
                // The selected item keeps its white effect. Only an unselected item gets the hover
                // shadow.
                if (selectedObject != currentItem)
                {
                    thumbnail.Effect = Macro.Shadow;
                }
                preselectedObject = currentItem;

                // Moving the image up and left by one logical unit, with embedding off, gives the
                // raised look. MouseLeaveMethod puts it back at 0,0 and embeds it again.
                double move = Tool.GetLogicSize(1);
                Canvas.SetLeft(thumbnailView, -move);
                Canvas.SetTop(thumbnailView, -move);

                thumbnailView.IsEmbedded = false;
                thumbnailView.InvalidateVisual();

            }
        }

        /// <summary>
        /// 鼠标离开缩略图产生的效果
        /// </summary>
        public void MouseLeaveMethod(object sender, MouseEventArgs e)
        {
            ExactImage thumbnailView = sender as ExactImage;
            // This is cleared every time, so leaving any thumbnail ends preselection.
            preselectedObject = null;
            Canvas thumbnail = thumbnailView.Parent as Canvas;
            ISelectable currentItem = GetSelectableParent(thumbnail.Parent as FrameworkElement);
            // As on hover, the selected item's effect is left in place.
            if (selectedObject != currentItem)
            {
                thumbnail.Effect = null;
            }

            Canvas.SetLeft(thumbnailView, 0);
            Canvas.SetTop(thumbnailView, 0);

            thumbnailView.IsEmbedded = true;
            thumbnailView.InvalidateVisual();
        }

        /// <summary>
        /// 点击左键产生的效果
        /// </summary>
        public void LeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ExactImage image = sender as ExactImage;
            Canvas thumbnail = image.Parent as Canvas;
            Keyboard.Focus(thumbnail);//置于焦点以获取键盘响应

            ISelectable currentItem = GetSelectableParent(thumbnail.Parent as FrameworkElement);

            // A null e marks a call made from code, which reapplies the selection even for the
            // item already selected.
            if (selectedObject == currentItem && e != null)//防止以下代码被执行（当点击按键设置时会调用两次）
                return;

            // The old selection's effect is cleared before the new one is set, so at most one item
            // shows the white effect.
            if (selectedObject != null)
            {
                selectedObject.ImagePanel.Effect = null;
            }

            selectedObject = currentItem;
            selectedObject.ImagePanel.Effect = Macro.WhiteEffect;
            Canvas.SetLeft(image, 0);
            Canvas.SetTop(image, 0);
            selectedObject.SelectableImage.IsEmbedded = true;//打开嵌入效果
            selectedObject.SelectableImage.InvalidateVisual();


            if (selectedObject is Thumbnail)
            {
                //缩略图大图预览效果
                if (!SelectedThumbnail.Photo.Info.IsFill)
                {
                    // Until the full photo is loaded, only its small thumbnail and a loading tip
                    // are shown. All edit tabs are disabled so no act can be added.
                    thumbnailView.Source = SelectedThumbnail.Photo.Info.Thumbnail;
                    thumbnailView.InvalidateVisual();
                    viewTagText.Text = Tool.GetStr("LoadingTip");
                    viewTagPanel.HorizontalAlignment = thumbnailView.HorizontalAlignment;
                    viewTagPanel.VerticalAlignment = thumbnailView.VerticalAlignment;
                    // Layout is forced first so that ActualWidth and ActualHeight match the new
                    // source before they place the tip panel.
                    viewTagPanel.UpdateLayout();
                    viewTagPanel.Margin = new Thickness(thumbnailView.ActualWidth, thumbnailView.ActualHeight, 0, 0);
                    viewTagPanel.InvalidateVisual();

                    zoomView.Visibility = cropView.Visibility = targetView.Visibility = Visibility.Hidden;
                    thumbnailView.Visibility = viewTagPanel.Visibility = Visibility.Visible;

                    CommonButton.IsEnabled = TransformButton.IsEnabled = DetailButton.IsEnabled = SplitButton.IsEnabled
                        = CommonPanel.IsEnabled = TransformPanel.IsEnabled = DetailPanel.IsEnabled = SplitPanel.IsEnabled = false;
                }
                else
                {
                    CommonButton.IsEnabled = TransformButton.IsEnabled = DetailButton.IsEnabled = SplitButton.IsEnabled
                        = CommonPanel.IsEnabled = TransformPanel.IsEnabled = DetailPanel.IsEnabled = SplitPanel.IsEnabled = true;
                }

                // The transform tab edits in the crop view. Every other tab uses the zoom view,
                // and only the visible tab is refreshed.
                if (TransformPanel.IsVisible)
                {
                    cropView.CropPhoto = SelectedThumbnail.Photo;
                    cropTab_SetPhoto();

                    cropView.ViewCropFit(false);
                }
                else
                {
                    zoomView.ViewPhoto = SelectedThumbnail.Photo;
                    if (CommonPanel.IsVisible)
                    {
                        baseTab_SetPhoto();
                    }
                    else if (DetailPanel.IsVisible)
                    {
                        lensTab_SetPhoto();
                    }
                    else if (SplitPanel.IsVisible)
                    {
                        splitTab_SetPhoto();
                    }
                    zoomView.ViewFit();
                }
                SetHistoryAndEdited();
            }
            else if (selectedObject is TargetPanel)
            {
                // A folder selection never enables editing. The target view is told to redraw
                // through its update event.
                TargetPanel group = (selectedObject as TargetPanel);
                thumbnailView.Source = group.SelectableImage.Source;
                thumbnailView.InvalidateVisual();
                viewTagText.Text = Tool.GetStr("LoadingTip");
                viewTagPanel.HorizontalAlignment = thumbnailView.HorizontalAlignment;
                viewTagPanel.VerticalAlignment = thumbnailView.VerticalAlignment;
                viewTagPanel.UpdateLayout();
                viewTagPanel.Margin = new Thickness(thumbnailView.ActualWidth, thumbnailView.ActualHeight, 0, 0);
                viewTagPanel.InvalidateVisual();

                zoomView.Visibility = cropView.Visibility = targetView.Visibility = Visibility.Hidden;
                thumbnailView.Visibility = viewTagPanel.Visibility = Visibility.Visible;

                CommonButton.IsEnabled = TransformButton.IsEnabled = DetailButton.IsEnabled = SplitButton.IsEnabled
                    = CommonPanel.IsEnabled = TransformPanel.IsEnabled = DetailPanel.IsEnabled = SplitPanel.IsEnabled = false;

                targetView.ViewTargetPanel = SelectedTargetPanel;
                targetView.UpdateEvent.Set();
                SetHistoryAndEdited();
            }

            // The start view is removed on the first selection and is never recreated here.
            if (startView != null)
            {
                (startView.Parent as Panel).Children.Remove(startView);
                startView = null;
            }
        }

        #endregion
        #region Preset
        /// <summary>
        /// 用户点击Label时，重置预置的强度
        /// </summary>
        public void PresetLabelMouseDown(object sender, MouseButtonEventArgs e)//Mouse down, reset the strength
        {
            // Assumes a preset item is selected and that its Tag holds a Preset.
            Preset p = ((presetsList.SelectedItem as ComboBoxItem).Tag as Preset);
            // The first click restores the preset's own strength. A click when the strength
            // already matches switches back to the default preset.
            if (StyleLevelSlider.DoubleValue != p.StyleLevel)
            {
                StyleLevelSlider.SetValue(p.StyleLevel, true, true, true);
            }
            else
            {
                if (presetsList.SelectedIndex != Macro.Single.DefaultPresetIndex)
                {
                    presetsList.SelectedIndex = Macro.Single.DefaultPresetIndex;//directly call method SelectionChanged(...)
                }
            }
        }

        /// <summary>
        /// 管理预置
        /// </summary>
        public void ManagePresetsClick(object sender, RoutedEventArgs e)
        {
            // The window is dimmed while the modal dialog is open. ShowDialog blocks, so the
            // restore and the reload only run after the dialog closes.
            Tool.FastDoubleAnimation(this, OpacityProperty, 0.5, 250);

            PresetWindow pw = new PresetWindow(this);
            pw.ShowDialog();

            Tool.FastDoubleAnimation(this, OpacityProperty, 1, 250);

            // Presets may have changed in the dialog, so the selected photo's base tab and view
            // are rebuilt from the reloaded list.
            LoadPreset();//重新载入（更新）预置

            if (SelectedThumbnail != null)
            {
                baseTab_SetPhoto();
                UpdateView();
                SetHistoryAndEdited();
            }
        }

        #endregion
        #region Menu
        /// <summary>
        /// Tool Menu Event
        /// </summary>
        public void ToggleButtonChecked(object sender, RoutedEventArgs e)
        {
            // The mask follows the toggle state. Hovering the button forces mask 4, and leaving
            // restores this state by calling this handler with null arguments.
            zoomView.MaskType = hisColorButton.IsChecked ? 4 : 0;
            zoomView.UpdateEvent.Set();
        }

        /// <summary>
        /// Test Highlights Event
        /// </summary>
        public void HisColorButtonMouseEnter(object sender, MouseEventArgs e)
        {
            zoomView.MaskType = 4;
            zoomView.UpdateEvent.Set();
        }

        /// <summary>
        /// Test Highlights Event
        /// </summary>
        public void HisColorButtonMouseLeave(object sender, MouseEventArgs e)
        {
            ToggleButtonChecked(hisColorButton, null);//Go back
        }

        /// <summary>
        /// 刷新驱动器。
        /// </summary>
        private void UpdateDrive(object sender, MouseButtonEventArgs e)
        {
            // Ready drives not yet in the tree are added, and drives that are no longer ready are
            // removed. Root items are matched by name, so each one's Tag must be a DirectoryInfo.
            DriveInfo[] allDrives = DriveInfo.GetDrives();

            TreeViewItem item;
            foreach (DriveInfo drive in allDrives)
            {
                try
                {
                    item = null;
                    foreach (TreeViewItem comItem in tv.Items)
                    {
                        if (drive.Name.Equals(((DirectoryInfo)comItem.Tag).Name))
                        {
                            item = comItem;
                            break;
                        }
                    }

                    if (drive.IsReady && item == null)
                    {
                        // Drive types not listed here are not added.
                        switch (drive.DriveType)
                        {
                            case DriveType.Fixed:
                            case DriveType.Network:
                            case DriveType.Ram:
                                AddItem(tv.Items, "DiskBrush", getDriveName(drive), false, drive.RootDirectory);
                                break;
                            case DriveType.CDRom:
                                AddItem(tv.Items, "CdromBrush", getDriveName(drive), false, drive.RootDirectory);
                                break;
                            case DriveType.Removable:
                                AddItem(tv.Items, "RemovableBrush", getDriveName(drive), false, drive.RootDirectory);
                                break;
                        }
                    }

                    if (!drive.IsReady && item != null)
                    {
                        tv.Items.Remove(item);
                    }
                }
                catch (Exception err)
                {
                    // A failure on one drive is logged, and the remaining drives are still
                    // processed.
                    Tool.WriteEvent("Open drive error.", err);
                }
            }
        }

        /// <summary>
        /// 在树形视图的指定节点集合里添加一个项。
        /// </summary>
        /// <param name="root">树形视图的指定节点集合。</param>
        /// <param name="dirInfo">要添加的项所包装的对象。</param>
        public void AddItem(ItemCollection root, string diskBrush, string name, bool isKey, DirectoryInfo dirInfo)
        {
            // The item is added to the collection before its header and children are built.
            TreeViewItem item = new TreeViewItem();
            root.Add(item);

            DockPanel panel = new DockPanel();
            panel.Margin = new Thickness(0, 1, 0, 1);
            panel.LastChildFill = true;

            OpacityImage image = new OpacityImage();
            image.SnapsToDevicePixels = image.UseLayoutRounding = true;
            image.SetResourceReference(Shape.FillProperty, "ButtonBackround");
            image.OpacityMaskBrush = diskBrush;
            image.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(image, Dock.Left);
            panel.Children.Add(image);

            TextBlock block = new TextBlock();
            block.Margin = new Thickness(2, 0, 0, 0);
            // With isKey set, name is a resource key, and the text follows that resource.
            if (isKey)
            {
                block.SetResourceReference(TextBlock.TextProperty, name);
            }
            else
            {
                block.Text = name;
            }
            block.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(block, Dock.Left);
            panel.Children.Add(block);

            item.Header = panel;
            item.Tag = dirInfo;

            // Only the first visible subfolder is added, so the node shows an expander without
            // loading the whole folder. OnExpanded adds the rest on the first expansion. Because
            // AddItem recurses, that child adds its own first subfolder in turn, down to a folder
            // with none. An exception from enumeration here goes to the caller; UpdateDrive
            // catches it per drive.
            foreach (DirectoryInfo nextInfo in dirInfo.EnumerateDirectories())
            {
                // 判断是否有子文件夹
                if ((nextInfo.Attributes & FileAttributes.Hidden) == 0)
                {
                    // The handler is attached only to folders that have at least one visible
                    // subfolder.
                    item.Expanded += new RoutedEventHandler(OnExpanded);
                    AddItem(item.Items, "FolderBrush", nextInfo.Name, false, nextInfo);
                    break;
                }
            }
        }

        /// <summary>
        /// 当发生扩展时在树形视图的扩展节点里添加项。
        /// </summary>
        private void OnExpanded(object sender, RoutedEventArgs e)
        {
            // The handler detaches itself so the children load only once.
            TreeViewItem item = (TreeViewItem)sender;

            // 避免重复加载
            item.Expanded -= new RoutedEventHandler(OnExpanded);
            // The first visible subfolder was already added by AddItem, so it is skipped. This
            // relies on EnumerateDirectories returning the same order both times.
            bool flag = true;

            foreach (DirectoryInfo nextInfo in ((DirectoryInfo)item.Tag).EnumerateDirectories())
            {
                // A subfolder that fails is skipped so the rest still load.
                try
                {
                    if ((nextInfo.Attributes & FileAttributes.Hidden) == 0)
                    {
                        if (flag)
                        {
                            flag = false;
                            continue;
                        }

                        AddItem(item.Items, "FolderBrush", nextInfo.Name, false, nextInfo);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// 获取驱动器的名称。
        /// </summary>
        /// <param name="info">驱动器。</param>
        /// <returns>驱动器的名称。</returns>
        private static string getDriveName(DriveInfo info)
        {
            // For example, label "Data" on "D:\" gives "Data (D:)". Without a ready drive and a
            // label it gives "D:".
            if (info.IsReady && !string.IsNullOrEmpty(info.VolumeLabel))
            {
                return info.VolumeLabel + " (" + info.Name.TrimEnd('\\') + ")";
            }

            return info.Name.TrimEnd('\\');
        }

        /// <summary>
        /// 获取对应文件所在的目录节点控件。
        /// </summary>
        /// <param name="tempDir">要查找的文件夹。</param>
        public TreeViewItem GetDirectoryItem(DirectoryInfo tempDir)
        {
            // The first three root items are tried first, so the tree must hold at least three. A
            // root matches when its full path is an ordinal, case-sensitive prefix of tempDir's
            // full path.
            for (int i = 0; i < 3; i++)
            {
                TreeViewItem rootItem = tv.Items[i] as TreeViewItem;
                rootItem.IsExpanded = true;
                DirectoryInfo rootInfo = rootItem.Tag as DirectoryInfo;

                int index = tempDir.FullName.IndexOf(rootInfo.FullName, StringComparison.Ordinal);
                if (index == 0)
                {
                    DirectoryInfo info = new DirectoryInfo(tempDir.FullName);
                    List<DirectoryInfo> list = new List<DirectoryInfo>();

                    if (info.FullName.Equals(rootInfo.FullName))
                        return rootItem;

                    // Collects the folders below the root, nearest to the root first. For root
                    // "C:\Users" and "C:\Users\A\B" the list is A, then B.
                    do
                    {
                        list.Insert(0, info);
                        info = info.Parent;
                    } while (info != null && !info.FullName.Equals(rootInfo.FullName));

                    ItemCollection currentItems = rootItem.Items;
                    TreeViewItem currentItem = null;

                    bool finded = false;
                    foreach (DirectoryInfo info1 in list)
                    {
                        finded = false;

                        foreach (TreeViewItem item in currentItems)
                        {
                            if (info1.Name.Equals(((DirectoryInfo)item.Tag).Name))
                            {
                                finded = true;
                                // Expanding an item runs OnExpanded, which loads its remaining
                                // subfolders before the next level is searched.
                                item.IsExpanded = true;
                                currentItems = item.Items;
                                currentItem = item;
                                break;
                            }
                        }

                        // Stops at the first level that is not found in the tree.
                        if (!finded)
                            break;
                    }

                    if (finded)
                    {
                        return currentItem;
                    }
                }

                // A root that did not lead to the folder is collapsed again. Items expanded below
                // it stay open.
                rootItem.IsExpanded = false;
            }

            // Otherwise the whole tree is walked from the drive root, e.g. "C:\", "A", "B",
            // matching each level by name.
            List<DirectoryInfo> l = new List<DirectoryInfo>();
            do
            {
                l.Insert(0, tempDir);
                tempDir = tempDir.Parent;
            } while (tempDir != null);

            ItemCollection cItems = tv.Items;
            TreeViewItem cItem = null;

            bool bFinded = false;
            foreach (DirectoryInfo info1 in l)
            {
                bFinded = false;

                foreach (TreeViewItem item in cItems)
                {
                    if (info1.Name.Equals(((DirectoryInfo)item.Tag).Name))
                    {
                        bFinded = true;
                        item.IsExpanded = true;
                        cItems = item.Items;
                        cItem = item;
                        break;
                    }
                }

                if (!bFinded)
                    break;
            }

            if (bFinded)
            {
                return cItem;
            }

            // Returns null when any level is missing. Levels already matched stay expanded.
            return null;
        }

        #endregion
        #region Tool

        /// <summary>
        /// DoubleActiveSlider数值改变事件
        /// </summary>
        private void DoubleAct_SliderChanged(object sender, RoutedEventArgs e)
        {
            BoxSlider slider = sender as BoxSlider;
            // The act is recorded on the photo of whichever view is visible. With neither view
            // visible it is not recorded.
            AD da = new AD(slider.KeyName, slider.DoubleValue);

            if (zoomView.Visibility == Visibility.Visible)
            {
                zoomView.ViewPhoto.AddAct(da);
                zoomView.UpdateZoomView(false);
            }
            else if (cropView.Visibility == Visibility.Visible)
            {
                cropView.CropPhoto.AddAct(da);
                cropView.UpdateEvent.Set();
            }

            SetHistoryAndEdited();
        }

        /// <summary>
        /// 当历史显示列表打开时
        /// </summary>
        private void UndoDownOpened(object sender, EventArgs e)
        {
            // The list is rebuilt from the photo's acts each time it opens, and it is cleared when
            // it closes.
            undoList.Items.Clear();

            TextBlock[] tbsA = new TextBlock[SelectedThumbnail.Photo.ConfigInfo.LA.Count],
                        tbsV = new TextBlock[SelectedThumbnail.Photo.ConfigInfo.LA.Count];
            object[] tags = new object[SelectedThumbnail.Photo.ConfigInfo.LA.Count];
            for (int i = 0; i < SelectedThumbnail.Photo.ConfigInfo.LA.Count; i++)
            {
                IAct ia = SelectedThumbnail.Photo.ConfigInfo.LA[i];
                tbsA[i] = new TextBlock();
                tbsA[i].Opacity = 0.75;
                tbsA[i].Text = ia.ActString;
                tbsV[i] = new TextBlock();
                tbsV[i].Text = ia.ValueString;
                tags[i] = ia;
            }

            // The first pass measures every row so that both columns get the width of their widest
            // text and line up.
            double length1 = double.MinValue, length2 = double.MinValue;
            for (int i = 0; i < tbsA.Length; i++)
            {
                tbsA[i].Measure(Macro.MaxSize);
                tbsV[i].Measure(Macro.MaxSize);
                Size a = tbsA[i].DesiredSize;
                length1 = Math.Max(a.Width, length1);
                length2 = Math.Max(tbsV[i].DesiredSize.Width, length2);
            }

            RoutedEventHandler clickAction = null;
            for (int i = 0; i < tbsA.Length; i++)
            {
                ComboBoxItem cbi = new ComboBoxItem();

                StackPanel panel = new StackPanel();
                panel.Background = Brushes.Transparent;
                panel.Orientation = Orientation.Horizontal;
                tbsA[i].TextAlignment = TextAlignment.Right;
                tbsA[i].Margin = new Thickness(10, 0, 5, 0);
                tbsA[i].Width = length1;
                tbsV[i].Margin = new Thickness(0, 0, 10, 0);
                tbsV[i].Width = length2;

                panel.Children.Add(tbsA[i]);
                panel.Children.Add(tbsV[i]);

                cbi.Tag = tags[i];
                cbi.Content = panel;

                ComboBoxItem cbim = cbi;

                // One handler serves all rows, because it reads the act from the sender's Tag.
                if (clickAction == null)
                {
                    clickAction = (sc, se) =>
                    {
                        IAct ia = (sc as ComboBoxItem).Tag as IAct;
                        if (ia == null)
                        {
                            SelectedThumbnail.Photo.ConfigInfo.AI = -1;
                            SetItemBackground(null);
                        }
                        else
                        {
                            // AI becomes the index of the chosen act, using its first match in LA.
                            SelectedThumbnail.Photo.ConfigInfo.AI = SelectedThumbnail.Photo.ConfigInfo.LA.IndexOf(ia);
                            SetItemBackground(SelectedThumbnail.Photo.ConfigInfo.LastAct);
                        }

                        SetHistoryAndEdited();
                        UpdateView();
                    };
                }

                // Focusing a row, by click or keyboard, moves the history position.
                cbim.GotFocus += clickAction;

                undoList.Items.Add(cbi);
            }

            SetItemBackground(SelectedThumbnail.Photo.ConfigInfo.LastAct);
        }

        /// <summary>
        /// 当历史显示项改变时，更新对应背景
        /// </summary>
        private void SetItemBackground(IAct lastAct)
        {
            Brush selectedBrush = Application.Current.FindResource("ComboxItemHighlightedBrush") as Brush;
            double opacity = 1;
            // Rows up to and including lastAct are highlighted at full opacity; later rows are
            // dimmed to 0.5 with no brush. For example, with four acts and lastAct the second,
            // rows 1–2 are highlighted and rows 3–4 are dimmed. A null or absent lastAct leaves
            // every row highlighted.
            foreach (ComboBoxItem cbi in undoList.Items)
            {
                cbi.Background = selectedBrush;
                cbi.Opacity = opacity;
                if (cbi.Tag as IAct == lastAct)
                {
                    opacity = 0.5;
                    selectedBrush = null;
                }
            }
        }

        /// <summary>
        /// 当历史显示列表关闭时
        /// </summary>
        private void UndoDownClosed(object sender, EventArgs e)
        {
            undoList.Items.Clear();
            UpdateView();
        }

        /// <summary>
        /// 设置撤销重做按钮，以及当前照片是否被编辑过
        /// </summary>
        private void SetHistoryAndEdited()
        {
            if (SelectedThumbnail != null && SelectedThumbnail.Photo != null)
            {
                if (SelectedThumbnail.Photo.ConfigInfo.LA == null)
                {
                    undoList.IsEnabled = undoButton.IsEnabled = redoButton.IsEnabled = false;
                }
                else
                {
                    undoList.IsEnabled = true;
                    // Undo stays enabled while AI > 0 and redo while AI < LA.Count - 1, which
                    // keeps the button handlers inside 0..Count-1. For example, 5 acts with AI at
                    // 4 enables undo only.
                    undoButton.IsEnabled = SelectedThumbnail.Photo.ConfigInfo.AI > 0;
                    redoButton.IsEnabled = SelectedThumbnail.Photo.ConfigInfo.AI < SelectedThumbnail.Photo.ConfigInfo.LA.Count - 1;
                }

                fullViewButton.IsEnabled = true;
                SelectedThumbnail.SetEdited();
            }
            else
            {
                fullViewButton.IsEnabled = undoList.IsEnabled = undoButton.IsEnabled = redoButton.IsEnabled = false;
            }

        }

        /// <summary>
        /// 用当前照片提示更新视图
        /// </summary>
        private void UpdateView()
        {
            // Only the visible view is refreshed. While the loading placeholder is shown, nothing
            // is redrawn.
            if (zoomView.Visibility == Visibility.Visible)
            {
                zoomView.UpdateZoomView(true);
                TabControl_SelectionChanged();
            }
            else if (cropView.Visibility == Visibility.Visible)
            {
                cropView.ViewCropFit(false);
                TabControl_SelectionChanged();
            }
        }

        /// <summary>
        /// 当撤销按钮被按时
        /// </summary>
        private void undoButton_Click(object sender, RoutedEventArgs e)
        {
            // Relies on the button being disabled at AI 0 to keep AI in range.
            SelectedThumbnail.Photo.ConfigInfo.AI--;
            SetHistoryAndEdited();
            UpdateView();
        }

        /// <summary>
        /// 当重做按钮被按时
        /// </summary>
        private void redoButton_Click(object sender, RoutedEventArgs e)
        {
            // Relies on the button being disabled at LA.Count - 1 to keep AI in range.
            SelectedThumbnail.Photo.ConfigInfo.AI++;
            SetHistoryAndEdited();
            UpdateView();
        }

        #endregion
        #region Just Do It.

        /// <summary>
        /// 获取第一张可见的缩略图
        /// </summary>
        private Thumbnail GetFirstThumb()
        {
            // Groups are scanned in stack order and thumbnails in panel order. Every child must be
            // a TargetPanel holding Thumbnails, or the foreach cast throws.
            foreach (TargetPanel tGroup in GroupStack.Children)
            {
                foreach (Thumbnail thumb in tGroup.ContPanel.Children)
                {
                    if (thumb.IsVisible)
                    {
                        return thumb;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// 获取当前选择的前一张缩略图
        /// </summary>
        private Thumbnail GetPreThumb(Thumbnail cur)
        {
            // j is the index of the TargetPanel three parents above cur, and i starts just before
            // cur.
            int i = (cur.Parent as Panel).Children.IndexOf(cur) - 1, j = GroupStack.Children.IndexOf((((cur.Parent as Panel).Parent as FrameworkElement).Parent as Panel));
            while (j >= 0)
            {
                while (i >= 0)
                {
                    Thumbnail thumb = (GroupStack.Children[j] as TargetPanel).ContPanel.Children[i] as Thumbnail;
                    if (thumb.IsVisible)
                    {
                        return thumb;
                    }

                    i--;
                }

                // On leaving a group, i moves to the last thumbnail of the previous group.
                if (j > 0)
                {
                    i = (GroupStack.Children[j - 1] as TargetPanel).ContPanel.Children.Count - 1;
                }

                j--;
            }

            // Returns null when no visible thumbnail comes before cur.
            return null;
        }

        /// <summary>
        /// 获取当前选择的后一张缩略图
        /// </summary>
        private Thumbnail GetNextThumb(Thumbnail cur)
        {
            int i = (cur.Parent as Panel).Children.IndexOf(cur) + 1, j = GroupStack.Children.IndexOf((((cur.Parent as Panel).Parent as FrameworkElement).Parent as Panel));
            while (j < GroupStack.Children.Count)
            {
                while (i < (GroupStack.Children[j] as TargetPanel).ContPanel.Children.Count)
                {
                    Thumbnail thumb = (GroupStack.Children[j] as TargetPanel).ContPanel.Children[i] as Thumbnail;
                    if (thumb.IsVisible)
                    {
                        return thumb;
                    }

                    i++;
                }
                // Each later group is scanned from its first thumbnail.
                i = 0;

                j++;
            }

            // Returns null when no visible thumbnail follows cur.
            return null;
        }

        #endregion
    }
}

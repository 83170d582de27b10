/*
 * Runs the main window of a photo editor. It builds a folder tree from three special folders and
 * the ready drives, and loads the selected folder's photos on a background thread into cards,
 * grouped by chart photo or by capture time. Selecting a card routes it to the zoom or crop view
 * and fills the visible tab's sliders from the photo's preset. Slider changes come back as acts
 * through AddViewAct or AddPhotoAct, and each act is followed by SetHistoryAndEdited, which
 * refreshes undo, redo and the card's edited mark. Shared state is selectedObject, the
 * settingPhoto flag that mutes change handlers while tabs are filled, and loadVersion, which
 * retires older load threads and their queued callbacks.
 */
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
using System.Globalization;
using System.Threading;
using System.Windows.Media.Imaging;
using Zalvovex.Core;

namespace Zalvovex
{
    /// <summary>
    /// MainWindow.xaml 
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Start

        /// <summary>
        /// 当前选中的对象（缩略图或分组）
        /// </summary>
        ISelectable selectedObject;

        /// <summary>
        /// 当前鼠标高亮的对象
        /// </summary>
        ISelectable preselectedObject;

        /// <summary>
        /// Raised when the window background changes; every BoxSlider redraws its track then.
        /// </summary>
        public event RoutedEventHandler BackgroundChange;

        /// <summary>
        /// The ratings (ConfigInfo.RA) whose cards are shown.
        /// </summary>
        public HashSet<int> ShowSet { get; private set; }

        /// <summary>
        /// The thread that loads the open folder's photos; null before the first folder.
        /// </summary>
        public Thread LoadThread { get; private set; }

        /// <summary>
        /// The cache folder of the open folder, ending in '\'.
        /// </summary>
        public string CachePathName { get; private set; }

        // Each folder load takes a new number, and a load thread stops once the number has moved
        // on.
        volatile int loadVersion;

        // Set while the tabs are filled from a photo, so their change events record no act.
        bool settingPhoto;

        /// <summary>
        /// Builds the window, then wires the views to their sliders and histograms, restores
        /// Setup's custom ratio and presets, fills the folder tree and reselects the last folder.
        /// </summary>
        public MainWindow()
        {
            // Sizes, strings and the controls' tables must be ready before any control is built.
            using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
            {
                // Measured on a screen graphics context (window handle zero), so a 144 DPI screen
                // gives a ratio of 1.5 and a 96 DPI screen gives 1.
                Tool.DpiRatio = graphics.DpiX / 96.0;
            }
            // The language dictionary is chosen by Setup's three-letter language name and merged
            // into the application resources, so resource keys such as the tree's folder names set
            // through SetResourceReference resolve to translated text.
            Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("Language/" + Macro.Single.LanguageThreeName + ".xaml", UriKind.Relative) });
            FloatImage.Init();
            ExactImage.Init();
            GrayImage.Init();
            VisibilitySource.Init();
            Thumbnail.Init();
            // All five ratings from -1 to 3 start in the set; ShowSetChange adds or removes a
            // rating as its box changes.
            ShowSet = new HashSet<int> { -1, 0, 1, 2, 3 };

            InitializeComponent();

            // The zoom view is handed the three histograms and the temperature slider, and the
            // crop view the rotate slider, so each view holds references to these controls.
            zoomView.LumBarHistogram = lumHistogram;
            zoomView.HueBarHistogram = hueBarHistogram;
            zoomView.HueHistogram = hueHistogram;
            zoomView.TempSlider = TempSlider;
            cropView.RotateSlider = RotateSlider;
            // Consecutive crop acts replace each other, so one drag leaves one history step.
            cropView.CropEventHandler = act =>
            {
                cropView.CropPhoto.AddAct(act);
                // Each crop act also refreshes undo, redo and the edited mark of the selected
                // card.
                SetHistoryAndEdited();
            };
            // The dot on the hue wheel follows the two balance sliders.
            RoutedEventHandler moveDot = (s, e) => hueHistogram.SetAdjustPoint(BlueYellowSlider.DoubleValue, GreenMagentaSlider.DoubleValue);
            GreenMagentaSlider.ValueChange += moveDot;
            BlueYellowSlider.ValueChange += moveDot;
            // The custom ratio boxes start from the values stored in Setup; CustomRatioChange
            // writes them back on every change.
            customABox.DoubleValue = Macro.Single.CustomA;
            customBBox.DoubleValue = Macro.Single.CustomB;
            // Every rating is shown at start, and so is the rate row of the cards.
            foreach (TextCheckBox box in showSetPanel.Children)
            {
                box.IsChecked = true;
            }
            rateCheck.IsChecked = true;
            // The window opens on the common tab.
            CommonButton.IsChecked = true;
            // LoadPreset fills presetsList with settingPhoto set, so filling the list records no
            // preset act on any photo.
            LoadPreset();

            // GetDirectoryItem tries these three roots first.
            AddItem(tv.Items, "FolderBrush", "PicturesFolder", true, new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)));
            AddItem(tv.Items, "FolderBrush", "DesktopFolder", true, new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.Desktop)));
            AddItem(tv.Items, "FolderBrush", "DocumentsFolder", true, new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)));
            // The arguments are unused. Drives are added after the three folders, which is why
            // those keep indexes 0 to 2 for GetDirectoryItem.
            UpdateDrive(null, null);
            // Nothing is reselected when the folder has been deleted or GetDirectoryItem finds no
            // node for it.
            if (Directory.Exists(Macro.Single.LastSelectPath))
            {
                TreeViewItem item = GetDirectoryItem(new DirectoryInfo(Macro.Single.LastSelectPath));
                if (item != null)
                {
                    item.IsSelected = true;
                }
            }
        }

        /// <summary>
        /// 关闭窗口时保存设置
        /// </summary>
        private void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The load thread stops before its next photo; the views' threads are background
            // threads and end with the program.
            loadVersion++;
            // Setup, including the LastSelectPath and LastDirectory that LoadFolder keeps up to
            // date, is written to its file as the window closes.
            Tool.WriteObject(Macro.SetupPath, Macro.Single);
        }

        /// <summary>
        /// 键盘：左右键切换照片，F11幻灯片
        /// </summary>
        private void WindowKeyDown(object sender, KeyEventArgs e)
        {
            // F11 is tested before the focus check below, so it starts the slideshow even from a
            // text box or the folder tree.
            if (e.Key == Key.F11)
            {
                ShowSlideshow();
                e.Handled = true;
                return;
            }

            // The arrows move between the cards only while a card, the window or the spare text
            // box (where the sliders leave the focus) has it; text boxes, lists and the folder
            // tree keep them.
            if (!(e.OriginalSource is Canvas) && e.OriginalSource != this && e.OriginalSource != EmptyFocusTextBox)
            {
                return;
            }
            Thumbnail thumb;
            // A selected card that the batch window removed is in no group any more.
            Thumbnail selected = SelectedThumbnail != null && SelectedThumbnail.Parent != null ? SelectedThumbnail : null;
            switch (e.Key)
            {
                case Key.Left:
                case Key.Up:
                    // With no selected card either direction starts at the first visible card;
                    // otherwise Left and Up walk backward and Right and Down forward, crossing
                    // from one group into the next.
                    thumb = selected == null ? GetFirstThumb() : GetPreThumb(selected);
                    break;
                case Key.Right:
                case Key.Down:
                    thumb = selected == null ? GetFirstThumb() : GetNextThumb(selected);
                    break;
                default:
                    return;
            }
            // At the first or last visible card the neighbour is null and the selection stays, yet
            // the key is still marked handled.
            if (thumb != null)
            {
                // A null MouseButtonEventArgs makes LeftButtonDown skip its repeated-click test,
                // so the selection and tabs are always redone.
                LeftButtonDown(thumb.SelectableImage, null);
                thumb.BringIntoView();
            }
            e.Handled = true;
        }

        #endregion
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
            // Looks at the element and then its parent, two levels at most; a selectable nested
            // deeper gives null.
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
            // The card layout handled here is an ExactImage inside a Canvas whose parent, or that
            // parent's parent, is the ISelectable card or group.
            ExactImage image = sender as ExactImage;
            Canvas thumbnail = image.Parent as Canvas;
            Point position = e.GetPosition(image);
            ISelectable currentItem = GetSelectableParent(thumbnail.Parent as FrameworkElement);
            // The hover starts once per entry: nothing happens while preselectedObject is already
            // this item, and points within 2 units of the right or bottom edge do not start it.
            if (preselectedObject != currentItem && position.Y < (image.Height - 2) && position.X < (image.Width - 2))
            {
                if (selectedObject != currentItem)
                {
                    // The selected item keeps its white effect; only other items get the hover
                    // shadow.
                    thumbnail.Effect = Macro.Shadow;
                }
                preselectedObject = currentItem;

                // The image moves up and left by one logical unit and its embedded drawing is
                // turned off; MouseLeaveMethod and LeftButtonDown put it back at 0, 0 with the
                // embedded drawing on.
                double move = Tool.GetLogicSize(1);
                Canvas.SetLeft(image, -move);
                Canvas.SetTop(image, -move);

                image.IsEmbedded = false;
                image.InvalidateVisual();

            }
        }

        /// <summary>
        /// 鼠标离开缩略图产生的效果
        /// </summary>
        public void MouseLeaveMethod(object sender, MouseEventArgs e)
        {
            ExactImage image = sender as ExactImage;
            // Clearing preselectedObject lets the next MouseMoveMethod over any item start a hover
            // again.
            preselectedObject = null;
            Canvas thumbnail = image.Parent as Canvas;
            ISelectable currentItem = GetSelectableParent(thumbnail.Parent as FrameworkElement);
            // The selected item keeps its white effect when the mouse leaves it.
            if (selectedObject != currentItem)
            {
                thumbnail.Effect = null;
            }

            Canvas.SetLeft(image, 0);
            Canvas.SetTop(image, 0);

            image.IsEmbedded = true;
            image.InvalidateVisual();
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

            if (selectedObject == currentItem && e != null)//防止以下代码被执行（当点击按键设置时会调用两次）
                return;

            // The white effect moves from the old selection to the new one, so only the latest
            // selected item keeps it.
            if (selectedObject != null)
            {
                selectedObject.ImagePanel.Effect = null;
            }

            selectedObject = currentItem;
            selectedObject.ImagePanel.Effect = Macro.WhiteEffect;
            // The click lands while the image is lifted by the hover, so it is put back at 0, 0
            // and drawn embedded again.
            Canvas.SetLeft(image, 0);
            Canvas.SetTop(image, 0);
            selectedObject.SelectableImage.IsEmbedded = true;//打开嵌入效果
            selectedObject.SelectableImage.InvalidateVisual();


            if (selectedObject is Thumbnail)
            {
                //缩略图大图预览效果
                if (!SelectedThumbnail.Photo.Info.IsFill)
                {
                    // Until the load thread fills the photo's info, the card's small thumbnail is
                    // shown in place of the views, with a loading tag offset by the thumbnail's
                    // actual width and height, and every tab and tab button is disabled.
                    thumbnailView.Source = SelectedThumbnail.Photo.Info.Thumbnail;
                    thumbnailView.InvalidateVisual();
                    viewTagText.Text = Tool.GetStr("LoadingTip");
                    viewTagPanel.HorizontalAlignment = thumbnailView.HorizontalAlignment;
                    viewTagPanel.VerticalAlignment = thumbnailView.VerticalAlignment;
                    // Layout runs first so the ActualWidth and ActualHeight read next reflect the
                    // new source.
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

                // The crop view serves the transform tab and the zoom view the other three; only
                // the visible tab is filled, and the view is fitted to the new photo.
                if (TransformPanel.IsVisible)
                {
                    cropView.CropPhoto = SelectedThumbnail.Photo;
                    FillTransformTab();

                    cropView.ViewCropFit(false);
                }
                else
                {
                    zoomView.ViewPhoto = SelectedThumbnail.Photo;
                    if (CommonPanel.IsVisible)
                    {
                        FillCommonTab();
                    }
                    else if (DetailPanel.IsVisible)
                    {
                        FillDetailTab();
                    }
                    else if (SplitPanel.IsVisible)
                    {
                        FillSplitTab();
                    }
                    zoomView.ViewFit();
                }
                // With a card selected this also enables the full view button and refreshes the
                // card's edited mark.
                SetHistoryAndEdited();
            }
            else if (selectedObject is TargetPanel)
            {
                // A group shows its own image as a still, targetView takes the group and is
                // signalled through UpdateEvent, and the tabs are disabled because a group is no
                // photo.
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
                // With a group selected SelectedThumbnail is null, so undo, redo and the full view
                // button are switched off.
                SetHistoryAndEdited();
            }

            // The start view is removed at the first selection and the field cleared, so this runs
            // only once.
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
            // Nothing is selected when the photo's preset is no longer in the list.
            Preset p = presetsList.SelectedItem == null ? null : ((presetsList.SelectedItem as ComboBoxItem).Tag as Preset);
            // The first click restores the preset's own strength. A click when the strength
            // already matches, or with no preset selected, switches back to the default preset.
            if (p != null && StyleLevelSlider.DoubleValue != p.StyleLevel)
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
            // The window fades to half opacity over 250 ms while the modal dialog is open and
            // fades back after it closes.
            Tool.FastDoubleAnimation(this, OpacityProperty, 0.5, 250);

            new PresetWindow(this).ShowDialog();

            Tool.FastDoubleAnimation(this, OpacityProperty, 1, 250);

            LoadPreset();//重新载入（更新）预置

            // The selected photo's preset may have been renamed or removed in the dialog, so the
            // common tab, the view and the history buttons are refreshed from it.
            if (SelectedThumbnail != null)
            {
                FillCommonTab();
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
            // MaskType is 4 while the highlight button is checked and 0 otherwise; setting
            // UpdateEvent has the zoom view redraw with it.
            zoomView.MaskType = hisColorButton.IsChecked ? 4 : 0;
            zoomView.UpdateEvent.Set();
        }

        /// <summary>
        /// Test Highlights Event
        /// </summary>
        public void HisColorButtonMouseEnter(object sender, MouseEventArgs e)
        {
            // Hovering shows mask 4 whatever the button's state; MouseLeave restores the state the
            // button holds.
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
            // Reconciles the drive roots with the current drives: a ready drive with no root is
            // added with an icon by its type, a root whose drive is no longer ready is removed,
            // and other drive types are skipped.
            DriveInfo[] allDrives = DriveInfo.GetDrives();

            TreeViewItem item;
            foreach (DriveInfo drive in allDrives)
            {
                try
                {
                    item = null;
                    // A root matches when its DirectoryInfo name equals the drive name, such as
                    // D:\ for both; the three folder roots have plain folder names and never
                    // match.
                    foreach (TreeViewItem rootItem in tv.Items)
                    {
                        if (drive.Name.Equals(((DirectoryInfo)rootItem.Tag).Name))
                        {
                            item = rootItem;
                            break;
                        }
                    }

                    if (drive.IsReady && item == null)
                    {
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
                    // A drive that fails is logged and the loop goes on with the next one.
                    Tool.WriteEvent("Open drive error.", err);
                }
            }
        }

        /// <summary>
        /// 在树形视图的指定节点集合里添加一个项。
        /// </summary>
        /// <param name="root">树形视图的指定节点集合。</param>
        /// <param name="dirInfo">要添加的项所包装的对象。</param>
        public void AddItem(ItemCollection root, string brushKey, string name, bool isKey, DirectoryInfo dirInfo)
        {
            // The item joins the collection before it is filled, and its Tag keeps the folder for
            // GetDirectoryItem and OnExpanded.
            TreeViewItem item = new TreeViewItem();
            root.Add(item);

            DockPanel panel = new DockPanel();
            panel.Margin = new Thickness(0, 1, 0, 1);
            panel.LastChildFill = true;

            // The icon is a shape filled with the ButtonBackround resource and cut out by the
            // opacity mask brush named by brushKey.
            OpacityImage image = new OpacityImage();
            image.SnapsToDevicePixels = image.UseLayoutRounding = true;
            image.SetResourceReference(Shape.FillProperty, "ButtonBackround");
            image.OpacityMaskBrush = brushKey;
            image.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(image, Dock.Left);
            panel.Children.Add(image);

            TextBlock block = new TextBlock();
            block.Margin = new Thickness(2, 0, 0, 0);
            // With isKey the name is a resource key and the label follows the merged language
            // dictionary; otherwise the name is shown as given.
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

            // Only the first non-hidden subfolder is added, so the node shows an expander, and
            // OnExpanded is hooked to add the rest; a folder with none gets no child and no
            // handler. The call recurses, so the chain of first subfolders is built down to a
            // folder that has none.
            foreach (DirectoryInfo nextInfo in dirInfo.EnumerateDirectories())
            {
                // 判断是否有子文件夹
                if ((nextInfo.Attributes & FileAttributes.Hidden) == 0)
                {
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
            TreeViewItem item = (TreeViewItem)sender;

            // 避免重复加载
            item.Expanded -= new RoutedEventHandler(OnExpanded);
            // The first non-hidden subfolder is skipped because AddItem already added the first
            // one it met.
            bool skipFirst = true;

            foreach (DirectoryInfo nextInfo in ((DirectoryInfo)item.Tag).EnumerateDirectories())
            {
                try
                {
                    // Hidden subfolders are left out here as in AddItem.
                    if ((nextInfo.Attributes & FileAttributes.Hidden) == 0)
                    {
                        if (skipFirst)
                        {
                            skipFirst = false;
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
            // A drive labelled Data on D:\ shows as "Data (D:)"; without a label, or when not
            // ready, only "D:".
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
            // First tries the three folder roots at indexes 0 to 2. Expanding a root raises its
            // Expanded event, so OnExpanded adds its children before they are searched; a root
            // that does not lead to the folder is collapsed again.
            for (int i = 0; i < 3; i++)
            {
                TreeViewItem rootItem = tv.Items[i] as TreeViewItem;
                rootItem.IsExpanded = true;
                DirectoryInfo rootInfo = rootItem.Tag as DirectoryInfo;

                // An ordinal prefix test, so a folder named Pictures2 beside Pictures also passes
                // it; the name walk below then fails and the next root is tried.
                int index = tempDir.FullName.IndexOf(rootInfo.FullName, StringComparison.Ordinal);
                if (index == 0)
                {
                    DirectoryInfo info = new DirectoryInfo(tempDir.FullName);
                    List<DirectoryInfo> list = new List<DirectoryInfo>();

                    // The root itself is returned at once.
                    if (info.FullName.Equals(rootInfo.FullName))
                        return rootItem;

                    // Collects the folders from just below the root down to the target, so
                    // root\A\B gives the list [A, B].
                    do
                    {
                        list.Insert(0, info);
                        info = info.Parent;
                    } while (info != null && !info.FullName.Equals(rootInfo.FullName));

                    ItemCollection currentItems = rootItem.Items;
                    TreeViewItem currentItem = null;

                    bool found = false;
                    // Each step looks for a child node of the same name under the node found last
                    // and expands it, so its children exist for the next step; a missing name ends
                    // the walk.
                    foreach (DirectoryInfo info1 in list)
                    {
                        found = false;

                        foreach (TreeViewItem item in currentItems)
                        {
                            if (info1.Name.Equals(((DirectoryInfo)item.Tag).Name))
                            {
                                found = true;
                                item.IsExpanded = true;
                                currentItems = item.Items;
                                currentItem = item;
                                break;
                            }
                        }

                        if (!found)
                            break;
                    }

                    // found holds the result of the last step, so it is true only when every
                    // folder in the list was matched.
                    if (found)
                    {
                        return currentItem;
                    }
                }

                rootItem.IsExpanded = false;
            }

            // Falls back to the full path from the drive root, so D:\A\B gives [D:\, A, B],
            // matched first against the top-level nodes by name; null comes back when any step is
            // missing, such as a drive with no root.
            List<DirectoryInfo> l = new List<DirectoryInfo>();
            do
            {
                l.Insert(0, tempDir);
                tempDir = tempDir.Parent;
            } while (tempDir != null);

            ItemCollection cItems = tv.Items;
            TreeViewItem cItem = null;

            bool bFound = false;
            foreach (DirectoryInfo info1 in l)
            {
                bFound = false;

                foreach (TreeViewItem item in cItems)
                {
                    if (info1.Name.Equals(((DirectoryInfo)item.Tag).Name))
                    {
                        bFound = true;
                        item.IsExpanded = true;
                        cItems = item.Items;
                        cItem = item;
                        break;
                    }
                }

                if (!bFound)
                    break;
            }

            if (bFound)
            {
                return cItem;
            }

            return null;
        }

        #endregion
        #region Folder

        /// <summary>
        /// 选中文件夹时载入其中的照片
        /// </summary>
        private void TreeSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            TreeViewItem item = tv.SelectedItem as TreeViewItem;
            // The selection can be cleared, and nothing is loaded then.
            if (item != null)
            {
                LoadFolder(item.Tag as DirectoryInfo);
            }
        }

        /// <summary>
        /// 清空分组与选择，并在LoadThread中载入文件夹的照片
        /// </summary>
        private void LoadFolder(DirectoryInfo folder)
        {
            // Taking the new number first makes a running load thread, and every callback it has
            // queued, stop adding cards from the previous folder.
            int version = ++loadVersion;
            // The groups, the selection and every view are cleared on the UI thread before any
            // card of the new folder arrives.
            GroupStack.Children.Clear();
            selectedObject = preselectedObject = null;
            zoomView.Visibility = cropView.Visibility = targetView.Visibility = thumbnailView.Visibility = viewTagPanel.Visibility = Visibility.Hidden;
            CommonButton.IsEnabled = TransformButton.IsEnabled = DetailButton.IsEnabled = SplitButton.IsEnabled
                = CommonPanel.IsEnabled = TransformPanel.IsEnabled = DetailPanel.IsEnabled = SplitPanel.IsEnabled = false;
            // With nothing selected this switches off undo, redo and the full view button.
            SetHistoryAndEdited();

            // LastSelectPath is stored whether or not the recent list is enabled; it is the folder
            // reselected at the next start.
            Macro.Single.LastSelectPath = folder.FullName;
            if (Macro.Single.EnableLastDirectory)
            {
                // The most recent folder comes first, and the list keeps the eight latest.
                Macro.Single.LastDirectory.Remove(folder.FullName);
                Macro.Single.LastDirectory.Insert(0, folder.FullName);
                while (Macro.Single.LastDirectory.Count > 8)
                {
                    Macro.Single.LastDirectory.RemoveAt(8);
                }
            }

            // The views look for the preview under the same folder hash.
            CachePathName = Macro.CachePath + string.Format(CultureInfo.InvariantCulture, @"{0:X}\", folder.FullName.GetHashCode());
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(CachePathName);
            Tool.CheckCacheNumber();

            // The cache path and preview size are copied into locals, so the thread keeps this
            // load's values even after CachePathName moves on to a later folder.
            string cachePath = CachePathName;
            // The preview's size is the larger of the primary screen's two dimensions, converted
            // by Tool.GetPhysicsSize.
            int previewSize = Tool.GetPhysicsSize(Math.Max(SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight));
            // A background thread does not keep the process alive after the window closes, and
            // below-normal priority leaves the interface ahead of it.
            LoadThread = new Thread(() => LoadPhotos(folder, version, cachePath, previewSize)) { IsBackground = true, Priority = ThreadPriority.BelowNormal };
            LoadThread.Start();
        }

        /// <summary>
        /// LoadThread的工作：先为每张照片建卡片，再逐张填写信息、查找色卡并写预览缓存
        /// </summary>
        private void LoadPhotos(DirectoryInfo folder, int version, string cachePath, int previewSize)
        {
            // Works in two passes: the first makes a card for each photo file from its listing and
            // config file, so the whole folder appears quickly; the second fills, searches and
            // caches the photos one by one. A changed loadVersion stops either pass before its
            // next photo.
            try
            {
                List<Photo> photos = new List<Photo>();
                foreach (FileInfo file in folder.EnumerateFiles())
                {
                    if (version != loadVersion)
                    {
                        return;
                    }
                    // Files whose name gives no photo type are skipped.
                    if (Tool.GetTypeByFileName(file.Name) == PhotoFileType.None)
                    {
                        continue;
                    }
                    try
                    {
                        Photo photo = new Photo(file);
                        photo.ReadConfigFile();
                        // Invoke waits until the UI thread has run the callback, which adds the
                        // card only when this load is still current.
                        Dispatcher.Invoke(new Action(() =>
                        {
                            if (version == loadVersion)
                            {
                                Thumbnail thumb = new Thumbnail(photo);
                                thumb.SetEdited();
                                AddToGroup(thumb);
                            }
                        }));
                        photos.Add(photo);
                    }
                    catch (Exception ex)
                    {
                        Tool.WriteEvent("Open photo error.", ex);
                    }
                }

                foreach (Photo photo in photos)
                {
                    if (version != loadVersion)
                    {
                        return;
                    }
                    // A photo that a view filled first was not searched for a chart.
                    bool needFill = !photo.Info.IsFill || photo.Target == null;
                    try
                    {
                        if (needFill)
                        {
                            // A ChartSearcher is passed only when Macro.Ver is 0 or 4; otherwise
                            // the fill gets null.
                            photo.FillInfo(false, (Macro.Ver == 0 || Macro.Ver == 4) ? new ChartSearcher(SlideshowWindow.WhiteBalanceStd) : null);
                        }
                        // The preview is written whether or not the fill ran here;
                        // WritePreviewCache skips a file that already exists.
                        WritePreviewCache(photo, cachePath + photo.Info.PreviewName, previewSize);
                    }
                    catch (Exception ex)
                    {
                        Tool.WriteEvent("Fill photo error.", ex);
                    }
                    Dispatcher.Invoke(new Action(() =>
                    {
                        if (version != loadVersion)
                        {
                            return;
                        }
                        // A photo holding a chart starts its own group.
                        if (photo.Target != null)
                        {
                            UpdateTargetPanel();
                        }
                        // A card selected before its info was filled (or its chart searched)
                        // shows only its thumbnail or no chart until now.
                        if (needFill && SelectedThumbnail != null && SelectedThumbnail.Photo == photo)
                        {
                            LeftButtonDown(SelectedThumbnail.SelectableImage, null);
                        }
                    }));
                }
            }
            catch (Exception ex)
            {
                Tool.WriteEvent("Open folder error.", ex);
            }
        }

        /// <summary>
        /// 写预览缓存：缩到屏幕大小的线性数据JPEG，视图在整张照片载入前先显示它
        /// </summary>
        private static void WritePreviewCache(Photo photo, string fileName, int previewSize)
        {
            // An existing file is kept, so a cache written once for a folder serves later loads of
            // it.
            if (File.Exists(fileName))
            {
                return;
            }
            // CreateBitmapSource writes the linear values unchanged, as the views read a cache
            // file back.
            BitmapSource preview = FloatImage.Create(photo.Info, false, false).Resize(previewSize, previewSize).CreateBitmapSource();
            // Saved as JPEG at the encoder's default quality.
            JpegBitmapEncoder encoder = new JpegBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(preview));
            using (FileStream stream = File.Create(fileName))
            {
                encoder.Save(stream);
            }
        }

        /// <summary>
        /// 重新分组：有色卡的照片各开一组，其余照片按TN或拍摄时间归组
        /// </summary>
        public void UpdateTargetPanel()
        {
            // Existing groups are kept, so a selected group stays selected.
            List<Thumbnail> thumbs = new List<Thumbnail>();
            // Every card is taken out of its group, and each group is remembered by its chart
            // photo, or as the group without a chart, so it can be reused.
            Dictionary<Photo, TargetPanel> oldGroups = new Dictionary<Photo, TargetPanel>();
            TargetPanel noneGroup = null;
            foreach (TargetPanel group in GroupStack.Children)
            {
                thumbs.AddRange(group.ContPanel.Children.Cast<Thumbnail>());
                group.ContPanel.Children.Clear();
                if (group.TargetPhoto == null)
                {
                    noneGroup = group;
                }
                else
                {
                    oldGroups[group.TargetPhoto] = group;
                }
            }
            GroupStack.Children.Clear();

            // The group without a chart comes first, then one group per chart photo, in the
            // cards' order (model, then capture time).
            GroupStack.Children.Add(noneGroup ?? new TargetPanel(null));
            // Only cards whose photo now has a target get a group, so the group of a chart photo
            // that lost its target, or whose card is gone, is dropped.
            foreach (Thumbnail thumb in thumbs.Where(t => t.Photo.Target != null).OrderBy(t => t.Photo.Info, Comparer<CameraInfo>.Create((a, b) => a.CompareInfo(b))))
            {
                TargetPanel group;
                if (!oldGroups.TryGetValue(thumb.Photo, out group))
                {
                    group = new TargetPanel(thumb.Photo);
                }
                GroupStack.Children.Add(group);
            }

            // The cards go back in their previous order, each placed by AddToGroup into the
            // rebuilt groups.
            foreach (Thumbnail thumb in thumbs)
            {
                AddToGroup(thumb);
            }
        }

        /// <summary>
        /// 把卡片放进所属的分组：TN所指的组（"e"为无色卡组），否则拍摄时间最近的组
        /// </summary>
        private void AddToGroup(Thumbnail thumb)
        {
            // The group without a chart is created when none exists, as for the first card of a
            // newly loaded folder.
            if (GroupStack.Children.Count == 0)
            {
                GroupStack.Children.Add(new TargetPanel(null));
            }
            // The group without a chart is nearer than any unmatched one (TargetPanel.GetTimeSpan).
            TargetPanel nearest = null;
            // A group whose name equals the card's TN wins at once; otherwise the group with the
            // smallest absolute time span to the card's capture info wins, and on a tie the
            // earlier group is kept. Spans of +5 and -2 minutes pick the second, since Duration
            // drops the sign.
            foreach (TargetPanel group in GroupStack.Children)
            {
                // A chart group's name is its chart photo's file name without the folder.
                string name = group.TargetPhoto == null ? "e" : System.IO.Path.GetFileName(group.TargetPhoto.Info.FullName);
                if (name.Equals(thumb.Photo.ConfigInfo.TN))
                {
                    nearest = group;
                    break;
                }
                if (nearest == null || group.GetTimeSpan(thumb.Photo.Info).Duration() < nearest.GetTimeSpan(thumb.Photo.Info).Duration())
                {
                    nearest = group;
                }
            }
            // The card takes the keyboard focus when it is selected, so the arrows reach the
            // window.
            thumb.ImagePanel.Focusable = true;
            nearest.AddThumbnail(thumb);
        }

        /// <summary>
        /// 按ShowSet显示或隐藏卡片
        /// </summary>
        public void SetThumbnailVisibility(Thumbnail thumb)
        {
            // Collapsed rather than Hidden, so filtered cards take no space; the navigation
            // methods skip them through IsVisible.
            thumb.Visibility = ShowSet.Contains(thumb.Photo.ConfigInfo.RA) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// 评级选择框：改变ShowSet
        /// </summary>
        private void ShowSetChange(object sender, RoutedEventArgs e)
        {
            TextCheckBox box = sender as TextCheckBox;
            // The box's Tag holds the rating as text such as "-1", parsed with the invariant
            // culture; every card is then checked again against the new set.
            int rate = int.Parse((string)box.Tag, CultureInfo.InvariantCulture);
            if (box.IsChecked)
            {
                ShowSet.Add(rate);
            }
            else
            {
                ShowSet.Remove(rate);
            }
            foreach (TargetPanel group in GroupStack.Children)
            {
                foreach (Thumbnail thumb in group.ContPanel.Children)
                {
                    SetThumbnailVisibility(thumb);
                }
            }
        }

        /// <summary>
        /// 卡片信息行的显示开关
        /// </summary>
        private void ShowElementChange(object sender, RoutedEventArgs e)
        {
            // Any sender other than the rate, exposure and original checks toggles the file
            // element.
            UIElement element = sender == rateCheck ? VisibilitySource.Rate
                : sender == exposureCheck ? VisibilitySource.ExposureElement
                : sender == originalCheck ? VisibilitySource.OriginalElement
                : VisibilitySource.FileElement;
            element.Visibility = (sender as TextCheckBox).IsChecked ? Visibility.Visible : Visibility.Collapsed;
        }

        #endregion
        #region Tool

        /// <summary>
        /// DoubleActiveSlider数值改变事件
        /// </summary>
        private void DoubleAct_SliderChanged(object sender, RoutedEventArgs e)
        {
            // The slider's KeyName and value become one act on the photo of whichever view is
            // visible.
            BoxSlider slider = sender as BoxSlider;
            AddViewAct(new AD(slider.KeyName, slider.DoubleValue));
        }

        /// <summary>
        /// 在可见视图的照片上记录一步
        /// </summary>
        private void AddViewAct(IAct act)
        {
            // Only the visible view's photo gets the act; with neither view visible (nothing
            // selected, a group, or a photo still loading) the act is dropped, though the history
            // buttons are still refreshed.
            if (zoomView.Visibility == Visibility.Visible)
            {
                zoomView.ViewPhoto.AddAct(act);
                zoomView.UpdateZoomView(false);
            }
            else if (cropView.Visibility == Visibility.Visible)
            {
                cropView.CropPhoto.AddAct(act);
                cropView.UpdateEvent.Set();
            }

            SetHistoryAndEdited();
        }

        /// <summary>
        /// 当历史显示列表打开时
        /// </summary>
        private void UndoDownOpened(object sender, EventArgs e)
        {
            // The list is rebuilt from LA each time it opens: one row per entry, with the act text
            // dimmed in the first column and its value in the second.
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

            // Every text is measured first to find the widest of each column, and each row then
            // takes those widths so the columns line up; with LA empty there are no rows.
            double length1 = double.MinValue, length2 = double.MinValue;
            for (int i = 0; i < tbsA.Length; i++)
            {
                tbsA[i].Measure(Macro.MaxSize);
                tbsV[i].Measure(Macro.MaxSize);
                length1 = Math.Max(tbsA[i].DesiredSize.Width, length1);
                length2 = Math.Max(tbsV[i].DesiredSize.Width, length2);
            }

            // One handler serves every row; it reads the act from the row that raised the event
            // through its Tag, not from the loop.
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
                            // AI becomes the row's position in LA, so focusing the third row sets
                            // AI to 2; the history buttons and the view follow at once.
                            SelectedThumbnail.Photo.ConfigInfo.AI = SelectedThumbnail.Photo.ConfigInfo.LA.IndexOf(ia);
                            SetItemBackground(SelectedThumbnail.Photo.ConfigInfo.LastAct);
                        }

                        SetHistoryAndEdited();
                        UpdateView();
                    };
                }

                // Focusing a row, not only clicking it, applies that step.
                cbim.GotFocus += clickAction;

                undoList.Items.Add(cbi);
            }

            // The rows are shaded to show the step LastAct currently gives.
            SetItemBackground(SelectedThumbnail.Photo.ConfigInfo.LastAct);
        }

        /// <summary>
        /// 当历史显示项改变时，更新对应背景
        /// </summary>
        private void SetItemBackground(IAct lastAct)
        {
            // Rows up to and including the one holding lastAct get the highlight brush at full
            // opacity, and every row after it no background at half opacity. With five rows and
            // lastAct in the second, rows one and two are highlighted and three to five dimmed.
            Brush selectedBrush = Application.Current.FindResource("ComboxItemHighlightedBrush") as Brush;
            double opacity = 1;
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
            // Closing leaves the photo at the step last focused in the list and redraws the view
            // with it.
            undoList.Items.Clear();
            UpdateView();
        }

        /// <summary>
        /// 设置撤销重做按钮，以及当前照片是否被编辑过
        /// </summary>
        private void SetHistoryAndEdited()
        {
            // Undo needs AI above 0 and redo needs AI below the last index of LA; with four
            // entries and AI at 3, undo is on and redo off. With LA null the list and both buttons
            // are off.
            if (SelectedThumbnail != null && SelectedThumbnail.Photo != null)
            {
                if (SelectedThumbnail.Photo.ConfigInfo.LA == null)
                {
                    undoList.IsEnabled = undoButton.IsEnabled = redoButton.IsEnabled = false;
                }
                else
                {
                    undoList.IsEnabled = true;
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
            // Redraws whichever view is visible and refills the visible tab from the photo; with
            // neither view visible nothing happens.
            if (zoomView.Visibility == Visibility.Visible)
            {
                zoomView.UpdateZoomView(true);
                ShowSelectedTab();
            }
            else if (cropView.Visibility == Visibility.Visible)
            {
                cropView.ViewCropFit(false);
                ShowSelectedTab();
            }
        }

        /// <summary>
        /// 当撤销按钮被按时
        /// </summary>
        private void undoButton_Click(object sender, RoutedEventArgs e)
        {
            // Only AI moves; LA is left as it is here, so redo can step forward again.
            SelectedThumbnail.Photo.ConfigInfo.AI--;
            SetHistoryAndEdited();
            UpdateView();
        }

        /// <summary>
        /// 当重做按钮被按时
        /// </summary>
        private void redoButton_Click(object sender, RoutedEventArgs e)
        {
            // The redo button is enabled only while AI is below the last index of LA, so this
            // stays inside the list.
            SelectedThumbnail.Photo.ConfigInfo.AI++;
            SetHistoryAndEdited();
            UpdateView();
        }

        #endregion
        #region Tab

        /// <summary>
        /// 选项卡按钮：显示对应的面板
        /// </summary>
        private void TabButtonChecked(object sender, RoutedEventArgs e)
        {
            // The button that is being unchecked raises this too.
            if (!(sender as TextRadioBox).IsChecked)
            {
                return;
            }
            // Each panel's visibility follows its own button.
            CommonPanel.Visibility = CommonButton.IsChecked ? Visibility.Visible : Visibility.Collapsed;
            TransformPanel.Visibility = TransformButton.IsChecked ? Visibility.Visible : Visibility.Collapsed;
            DetailPanel.Visibility = DetailButton.IsChecked ? Visibility.Visible : Visibility.Collapsed;
            SplitPanel.Visibility = SplitButton.IsChecked ? Visibility.Visible : Visibility.Collapsed;
            ShowSelectedTab();
        }

        /// <summary>
        /// 切换到选项卡对应的视图，并刷新显示的选项卡
        /// </summary>
        private void ShowSelectedTab()
        {
            // Nothing changes while the photo's info is unfilled, as LeftButtonDown then shows
            // only the card's thumbnail.
            if (SelectedThumbnail == null || !SelectedThumbnail.Photo.Info.IsFill)
            {
                return;
            }
            Photo photo = SelectedThumbnail.Photo;
            // The transform tab edits in the crop view and the others in the zoom view. A view
            // already showing the photo is only refreshed by its caller.
            if (TransformPanel.Visibility == Visibility.Visible)
            {
                if (cropView.Visibility != Visibility.Visible || cropView.CropPhoto != photo)
                {
                    cropView.CropPhoto = photo;
                    cropView.ViewCropFit(false);
                }
                FillTransformTab();
            }
            else
            {
                if (zoomView.Visibility != Visibility.Visible || zoomView.ViewPhoto != photo)
                {
                    zoomView.ViewPhoto = photo;
                    zoomView.ViewFit();
                }
                if (CommonPanel.Visibility == Visibility.Visible)
                {
                    FillCommonTab();
                }
                else if (DetailPanel.Visibility == Visibility.Visible)
                {
                    FillDetailTab();
                }
                else
                {
                    // Reached for the split tab, and also when no other panel is visible.
                    FillSplitTab();
                }
            }
        }

        /// <summary>
        /// 把面板里每个滑块设为预置中的值，不触发ValueChange
        /// </summary>
        private static void SetSliders(Panel panel, Preset preset)
        {
            // Recurses into nested panels. Each BoxSlider's KeyName is looked up in Macro.ActData
            // for the name of a Preset property, which is read by reflection and converted to
            // double, so a bool property gives 0 or 1. Every slider in these panels needs a key in
            // ActData.
            foreach (UIElement child in panel.Children)
            {
                BoxSlider slider = child as BoxSlider;
                if (slider != null)
                {
                    slider.SetValue(Convert.ToDouble(typeof(Preset).GetProperty(Macro.ActData[slider.KeyName].Field).GetValue(preset, null), CultureInfo.InvariantCulture));
                }
                else if (child is Panel)
                {
                    SetSliders(child as Panel, preset);
                }
            }
        }

        /// <summary>
        /// 基本选项卡：预置、色调、颜色与细节
        /// </summary>
        private void FillCommonTab()
        {
            Photo photo = SelectedThumbnail.Photo;
            Preset preset = photo.CreatePreset();
            // settingPhoto covers the preset selection, so PresetsListSelectionChanged records no
            // act for it.
            settingPhoto = true;
            // The photo's preset keeps the name of the preset it was built from.
            ComboBoxItem selected = null;
            foreach (ComboBoxItem item in presetsList.Items)
            {
                // Presets are matched by name, and the strength slider's default becomes that
                // preset's strength, so PresetLabelMouseDown resets to it; with no match the list
                // is left with no selection.
                if (string.Equals((item.Tag as Preset).Name, preset.Name))
                {
                    selected = item;
                    StyleLevelSlider.Default = (item.Tag as Preset).StyleLevel;
                    break;
                }
            }
            presetsList.SelectedItem = selected;
            settingPhoto = false;
            SetSliders(CommonPanel, preset);

            // With a camera temperature the slider shows kelvin (the preset keeps the offset from
            // the camera's value), without one the offset itself, as ZoomViewport sets it.
            if (photo.Info.ColorTemperature != null)
            {
                TempSlider.Minimum = 2000;
                TempSlider.Maximum = 12000;
                TempSlider.Default = photo.Info.ColorTemperature.Value;
                // A camera value of 5200 and a preset offset of -300 show 4900 on a 2000 to 12000
                // range.
                TempSlider.SetValue(photo.Info.ColorTemperature.Value + preset.ColorTemp);
            }
            else
            {
                TempSlider.Minimum = -5000;
                TempSlider.Maximum = 5000;
                TempSlider.Default = 0;
                TempSlider.SetValue(preset.ColorTemp);
            }
            // Each AutoPoint takes the photo's own auto value for that slider.
            ExposureSlider.AutoPoint = photo.Info.AutoExposure;
            BlackSlider.AutoPoint = photo.Info.AutoBlack;
            BrightnessSlider.AutoPoint = photo.Info.AutoBrightness;
            TempSlider.AutoPoint = photo.Info.AutoTemperature;
            // The hue dot is placed directly because SetSliders raises no ValueChange, so moveDot
            // does not run.
            hueHistogram.SetAdjustPoint(BlueYellowSlider.DoubleValue, GreenMagentaSlider.DoubleValue);
        }

        /// <summary>
        /// 细节选项卡：锐化、模糊与镜头
        /// </summary>
        private void FillDetailTab()
        {
            SetSliders(DetailPanel, SelectedThumbnail.Photo.CreatePreset());
        }

        /// <summary>
        /// 分离色调选项卡
        /// </summary>
        private void FillSplitTab()
        {
            SetSliders(SplitPanel, SelectedThumbnail.Photo.CreatePreset());
        }

        /// <summary>
        /// 变换选项卡：比例、旋转、透视与色卡校正
        /// </summary>
        private void FillTransformTab()
        {
            Photo photo = SelectedThumbnail.Photo;
            Preset preset = photo.CreatePreset();
            // settingPhoto stays set while the ratio radio and the correction check are set, so
            // RatioChecked and CorrectionChange record nothing.
            settingPhoto = true;
            // The slider turns the photo up to 45 degrees either way from its quarter turn.
            double baseAngle = Tool.GetBaseAngle(preset.Rotate);
            RotateSlider.Minimum = baseAngle - 45;
            RotateSlider.Maximum = baseAngle + 45;
            // A base angle of 90 gives a range of 45 to 135 with 90 as the default.
            RotateSlider.Default = baseAngle;
            SetSliders(TransformPanel, preset);
            foreach (UIElement child in ratioPanel.Children)
            {
                // The radio whose Tag is the ratio's enum member name, such as Rfree, is checked.
                if (preset.RatioStatus.ToString().Equals((child as TextRadioBox).Tag))
                {
                    (child as TextRadioBox).IsChecked = true;
                }
            }
            // Only a custom ratio overwrites the boxes; with another ratio they keep Setup's or
            // the previous photo's values.
            if (preset.RatioStatus == RatioType.Rcustom)
            {
                customABox.DoubleValue = preset.RatioCustomA;
                customBBox.DoubleValue = preset.RatioCustomB;
            }
            // The correction needs the chart found for the photo's group.
            correctionCheck.IsChecked = preset.IsCorrection;
            // Without a chart from GetCat the check is disabled but still shows the preset's flag.
            correctionCheck.IsEnabled = photo.GetCat() != null;
            settingPhoto = false;
        }

        /// <summary>
        /// 色温滑块：有相机色温时记录与其之差
        /// </summary>
        private void TempSlider_SliderChanged(object sender, RoutedEventArgs e)
        {
            Photo photo = zoomView.ViewPhoto;
            // A slider at 4900 with a camera value of 5200 records -300; without a camera
            // temperature the slider value is recorded as it is.
            double offset = photo.Info.ColorTemperature != null ? photo.Info.ColorTemperature.Value : 0;
            photo.AddAct(new AD(TempSlider.KeyName, TempSlider.DoubleValue - offset));
            zoomView.UpdateZoomView(false);
            SetHistoryAndEdited();
        }

        /// <summary>
        /// 色彩平衡滑块与色环圆点：两个值记为一步，拖动圆点只留一步历史
        /// </summary>
        private void BalanceSlider_SliderChanged(object sender, RoutedEventArgs e)
        {
            // The dot can be dragged with no photo shown, and then nothing is recorded.
            AddViewAct(new ActBalance(BlueYellowSlider.DoubleValue, GreenMagentaSlider.DoubleValue));
        }

        /// <summary>
        /// 在选中的照片上记录一步，并刷新视图与选项卡
        /// </summary>
        private void AddPhotoAct(IAct act)
        {
            // Unlike AddViewAct this writes to the selected card's photo whatever view is visible,
            // then lets UpdateView redraw and refill the tab.
            SelectedThumbnail.Photo.AddAct(act);
            SetHistoryAndEdited();
            UpdateView();
        }

        /// <summary>
        /// 载入预置列表
        /// </summary>
        private void LoadPreset()
        {
            // settingPhoto also covers clearing the list, since removing the selected item changes
            // the selection.
            settingPhoto = true;
            presetsList.Items.Clear();
            foreach (Preset preset in Macro.Single.PresetList)
            {
                TextBlock name = new TextBlock();
                // Each entry shows the preset's text block and tooltip and keeps the preset in
                // Tag, which FillCommonTab and PresetsListSelectionChanged read.
                preset.SetTextBlock(name);
                presetsList.Items.Add(new ComboBoxItem { Content = name, Tag = preset, ToolTip = preset.CreateToolTip() });
            }
            settingPhoto = false;
        }

        /// <summary>
        /// 选择预置
        /// </summary>
        private void PresetsListSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBoxItem item = presetsList.SelectedItem as ComboBoxItem;
            // Skipped while a tab is filled or the list reloaded, when the selection is cleared,
            // and with no card selected; otherwise the chosen preset becomes one act.
            if (!settingPhoto && item != null && SelectedThumbnail != null)
            {
                AddPhotoAct(new AP(item.Tag as Preset));
            }
        }

        /// <summary>
        /// 选择裁剪比例
        /// </summary>
        private void RatioChecked(object sender, RoutedEventArgs e)
        {
            TextRadioBox box = sender as TextRadioBox;
            // The radio being unchecked raises this too and is ignored, as is the check that
            // FillTransformTab sets.
            if (settingPhoto || !box.IsChecked)
            {
                return;
            }
            // The Tag holds the RatioType member name, such as Rcustom, parsed into the enum.
            RatioType ratio = (RatioType)Enum.Parse(typeof(RatioType), (string)box.Tag);
            // The custom ratio is the one the two boxes show (Setup's, or the photo's own).
            ActRatio act = ratio == RatioType.Rcustom ? new ActRatio(customABox.DoubleValue, customBBox.DoubleValue) : new ActRatio(ratio);
            // The new ratio starts with the largest crop it allows.
            AddMaxBoundAct(cropView.CropPhoto, act, act.SetCrop);
        }

        /// <summary>
        /// 记录比例或旋转一步，其裁剪取裁剪视图允许的最大范围
        /// </summary>
        private void AddMaxBoundAct(Photo photo, IAct act, Action<double, double, double, double> setCrop)
        {
            // The act is added before SetMaxBound, and the act's crop is set from the crop view's
            // X, Y, width and height after it; the config file is written only once the act holds
            // that crop.
            photo.AddAct(act);
            cropView.SetMaxBound();
            setCrop(cropView.CropX, cropView.CropY, cropView.CropW, cropView.CropH);
            Tool.WriteConfigFile(photo);
            SetHistoryAndEdited();
            UpdateView();
        }

        /// <summary>
        /// 自定义比例改变
        /// </summary>
        private void CustomRatioChange(object sender, RoutedEventArgs e)
        {
            // The boxes are stored in Setup on every change, even while another ratio is checked.
            Macro.Single.CustomA = customABox.DoubleValue;
            Macro.Single.CustomB = customBBox.DoubleValue;
            // Leaving a box raises this with an unchanged value too; the crop then stays.
            Preset preset = customRadio.IsChecked ? cropView.CropPhoto.CreatePreset() : null;
            // With the photo on custom 4:3 and the boxes at 16:9 the ratio is applied again; boxes
            // still at 4:3 leave the crop alone.
            if (preset != null && (preset.RatioStatus != RatioType.Rcustom || preset.RatioCustomA != customABox.DoubleValue || preset.RatioCustomB != customBBox.DoubleValue))
            {
                RatioChecked(customRadio, e);
            }
        }

        /// <summary>
        /// 旋转±90度
        /// </summary>
        private void RotateClick(object sender, RoutedEventArgs e)
        {
            Photo photo = SelectedThumbnail.Photo;
            Preset preset = photo.CreatePreset();
            // Kept in (-180, 180], as the slideshow turns a photo.
            double angle = Tool.GetBaseAngle(preset.Rotate) + double.Parse((string)(sender as Button).Tag, CultureInfo.InvariantCulture);
            if (angle <= -180)
            {
                angle += 360;
            }
            else if (angle > 180)
            {
                angle -= 360;
            }
            ActRotate act = new ActRotate(angle, photo);
            // With a free ratio no crop is set here, and the act goes in through AddPhotoAct.
            if (preset.RatioStatus == RatioType.Rfree)
            {
                AddPhotoAct(act);
                return;
            }
            // A fixed ratio keeps its crop: the largest one in the turned frame, as RatioChecked sets it.
            cropView.RotateControl.Angle = angle;
            AddMaxBoundAct(photo, act, act.SetCrop);
        }

        /// <summary>
        /// 色卡校正开关
        /// </summary>
        private void CorrectionChange(object sender, RoutedEventArgs e)
        {
            // Ignored while FillTransformTab sets the check from the preset.
            if (!settingPhoto)
            {
                AddPhotoAct(new ActCorrColor(correctionCheck.IsChecked));
            }
        }

        /// <summary>
        /// 白平衡吸管开关
        /// </summary>
        private void PickChange(object sender, RoutedEventArgs e)
        {
            // The cross cursor shows while picking; null returns the view to its inherited cursor.
            zoomView.IsPick = pickCheck.IsChecked;
            zoomView.Cursor = pickCheck.IsChecked ? Cursors.Cross : null;
        }

        #endregion
        #region Navigation

        /// <summary>
        /// 获取第一张可见的缩略图
        /// </summary>
        private Thumbnail GetFirstThumb()
        {
            // Groups and cards are walked in display order; collapsed cards are skipped, and null
            // comes back when none is visible.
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
            // i starts one before the card and j at the card's group, reached three Parent steps
            // up from the card (its panel, an element, then the group). The first card of group 2
            // gives i = -1, so the search starts at the last card of group 1.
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

                if (j > 0)
                {
                    i = (GroupStack.Children[j - 1] as TargetPanel).ContPanel.Children.Count - 1;
                }

                j--;
            }

            return null;
        }

        /// <summary>
        /// 获取当前选择的后一张缩略图
        /// </summary>
        private Thumbnail GetNextThumb(Thumbnail cur)
        {
            // i starts one after the card; once a group is used up, i resets to 0 for the next
            // group, and null comes back after the last group.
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
                i = 0;

                j++;
            }

            return null;
        }

        #endregion

        #region Windows

        /// <summary>
        /// Does the same as F11 in WindowKeyDown.
        /// </summary>
        private void FullViewClick(object sender, RoutedEventArgs e)
        {
            ShowSlideshow();
        }

        /// <summary>
        /// Renders every photo chosen in the export window at full size, or fitted inside
        /// ExportLast's MaxWidth and MaxHeight where they are not 0, and writes it into the chosen
        /// folder as JPEG or TIFF under the photo's own name.
        /// </summary>
        private void ExportClick(object sender, RoutedEventArgs e)
        {
            Tool.FastDoubleAnimation(this, OpacityProperty, 0.5, 250);
            ExportWindow ew = new ExportWindow(this);
            bool? result = ew.ShowDialog();
            Tool.FastDoubleAnimation(this, OpacityProperty, 1, 250);
            if (result != true)
            {
                return;
            }

            // ExportWindow stores its choices in ExportLast when the folder check passes.
            ExportSetup es = Macro.Single.ExportLast;
            // The export runs on the UI thread, so the wait cursor covers the whole loop and is
            // cleared after it.
            Mouse.OverrideCursor = Cursors.Wait;
            foreach (ExportThumb thumb in ew.SelectedPanel.Children)
            {
                Photo photo = thumb.SourceThumb.Photo;
                try
                {
                    // A photo that the load thread has not reached yet is filled as the slideshow fills it.
                    if (!photo.Info.IsFill)
                    {
                        photo.FillInfo(false, (Macro.Ver == 0 || Macro.Ver == 4) ? new ChartSearcher(SlideshowWindow.WhiteBalanceStd) : null);
                    }
                    Preset preset = photo.CreatePreset();
                    // A 0 in either limit means no limit, given as int.MaxValue, so 1920 by 0 fits
                    // the width alone.
                    TargetSize size = new TargetSize(photo, es.MaxWidth == 0 ? int.MaxValue : es.MaxWidth, es.MaxHeight == 0 ? int.MaxValue : es.MaxHeight, true, false);
                    var bmp = (BitmapSource)photo.GetEffect(PhotoObjectType.BitmapSource, preset, true, size, preset.Rotate, 0, 0, 0, es.ColorSpace, es.Format != ExportFormat.Tiff16);
                    BitmapEncoder encoder;
                    string extension;
                    // Any format other than JPEG, 16-bit TIFF included, takes the TIFF encoder.
                    if (es.Format == ExportFormat.Jpeg)
                    {
                        encoder = new JpegBitmapEncoder { QualityLevel = es.CompressLevel };
                        extension = ".jpg";
                    }
                    else
                    {
                        encoder = new TiffBitmapEncoder();
                        extension = ".tif";
                    }
                    encoder.Frames.Add(BitmapFrame.Create(bmp));
                    // The file takes the photo's name with the new extension, and File.Create
                    // overwrites a file of that name.
                    using (FileStream fs = File.Create(ew.ExportDirectoryTextBox.Text + @"\" + System.IO.Path.GetFileNameWithoutExtension(photo.Info.FullName) + extension))
                    {
                        encoder.Save(fs);
                    }
                }
                catch (Exception ex)
                {
                    // A photo that fails is logged and the remaining photos are still exported.
                    Tool.WriteEvent("Export error " + photo.Info.FullName, ex);
                }
            }
            Mouse.OverrideCursor = null;
        }

        private void BatchClick(object sender, RoutedEventArgs e)
        {
            Tool.FastDoubleAnimation(this, OpacityProperty, 0.5, 250);
            // The dialog shows modally between the two fades, as the other dialogs do.
            new BatchWindow(this).ShowDialog();
            Tool.FastDoubleAnimation(this, OpacityProperty, 1, 250);
        }

        private void AboutClick(object sender, RoutedEventArgs e)
        {
            Tool.FastDoubleAnimation(this, OpacityProperty, 0.5, 250);
            new AboutWindow(this).ShowDialog();
            Tool.FastDoubleAnimation(this, OpacityProperty, 1, 250);
        }

        /// <summary>
        /// Starts the slideshow at the selected photo. Aborting ShowThread with no state ends it
        /// once the window closes.
        /// </summary>
        private void ShowSlideshow()
        {
            if (SelectedThumbnail == null)
            {
                return;
            }
            SlideshowWindow sw = new SlideshowWindow { Owner = this };
            // Aborting ShowThread when the window closes ends the slideshow thread with it.
            sw.Closed += (xs, xe) => sw.ShowThread.Abort();
            sw.Slideshow(SelectedThumbnail);
        }

        #endregion
    }
}

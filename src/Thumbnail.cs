/*
 * Builds the card for one photo and turns each edit made on it into an immediate write to the
 * photo's files. Init must run once before any card is constructed, because every text size comes
 * from the static font size it computes. The constructor adds the rows in display order, hooks
 * mouse events to the main window, renames the file as the name box changes and saves tags as the
 * tags box changes. Rating, reset and group moves go through SetRate, Reset and ChangeTargetPanel,
 * which write the config with Tool.WriteConfigFile and then call back into MainWindow to refresh
 * visibility, groups or selection.
 */
using Zalvovex.Core;

using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Zalvovex {
    /// <summary>
    /// One card in the culling view: thumbnail image, rate row, exposure grid, size row, editable
    /// file name, capture date row and tags row, stacked top to bottom. Each info row binds its
    /// Visibility to a shared VisibilitySource element, so all cards show or hide a row together.
    /// </summary>
    public class Thumbnail : StackPanel, ISelectable {
        /// <summary>
        /// Holds the edited marker, docked right, and the rate icon, docked left, which SetRate
        /// creates on first use.
        /// </summary>
        private DockPanel ratePanel;
        /// <summary>
        /// Stays null until the first nonzero rate; after that it is hidden rather than removed, so
        /// later rates reuse the same element.
        /// </summary>
        private OpacityImage rateImage;
        private TextBox fileName;
        /// <summary>
        /// Shared by every card and zero until Init runs, so Init must come before the first
        /// constructor call.
        /// </summary>
        private static double thumbnailFontSize;
        public int CreateOrder {
            get;
            set;
        }
        public Zalvovex.Core.Photo Photo {
            get;
            set;
        }
        public Zalvovex.Core.OpacityImage EditedImage {
            get;
            set;
        }
        public TextBox TagsEdit {
            get;
            set;
        }
        public double ImageLeft {
            get;
            set;
        }
        public double RateTop {
            get;
            set;
        }
        public ExactImage SelectableImage {
            get;
            set;
        }
        public Canvas ImagePanel {
            get;
            set;
        }
        public TargetPanel ParentPanel {
            get {
                // The card sits in the group's WrapPanel, which TargetPanel holds in a Grid, as
                // ChangeTargetPanel and the context menu walk it.
                return (TargetPanel)((Grid)((WrapPanel)this.Parent).Parent).Parent;
            }
        }
        /// <summary>
        /// Starts from the default TextBlock size and lowers it in steps of 0.125 until the widest
        /// expected size row fits ThumbnailWidth. For example, with a default of 12 that is too
        /// wide, 11.875 is tried next, then 11.75, and so on. If no size fits, the loop ends once
        /// the value is no longer positive.
        /// </summary>
        public static void Init() {
            TextBlock textBlock = new TextBlock();
            textBlock.Text = "8888 x 8888 88.8MB";
            thumbnailFontSize = textBlock.FontSize;
            while (thumbnailFontSize > 0.0) {
                textBlock.FontSize = thumbnailFontSize;
                // DesiredSize is only valid after Measure, so each candidate size is measured
                // before its width is checked.
                textBlock.Measure(Macro.MaxSize);
                if (textBlock.DesiredSize.Width <= Macro.ThumbnailWidth)
                    break;
                thumbnailFontSize -= 0.125;
            }
        }
        /// <summary>
        /// Children are added in display order, so the order of the Children.Add calls sets the
        /// top-to-bottom order of the rows.
        /// </summary>
        public Thumbnail(Zalvovex.Core.Photo photo) {
            this.Photo = photo;
            this.Width = Macro.ThumbnailWidth;
            this.Margin = Macro.ThumbnailMargin;
            this.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            this.SelectableImage = new ExactImage(photo.Info.Thumbnail);
            this.SelectableImage.IsEmbedded = true;
            // The main window must already be a MainWindow when a card is built; otherwise the
            // cast yields null and the handler cannot be created.
            this.SelectableImage.MouseMove += new System.Windows.Input.MouseEventHandler((Application.Current.MainWindow as MainWindow).MouseMoveMethod);
            this.SelectableImage.MouseLeave += new System.Windows.Input.MouseEventHandler((Application.Current.MainWindow as MainWindow).MouseLeaveMethod);
            this.SelectableImage.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler((Application.Current.MainWindow as MainWindow).LeftButtonDown);
            this.ImagePanel = new Canvas();
            this.ImagePanel.Margin = new System.Windows.Thickness(0.0, 0.0, 0.0, 4.0);
            // A Canvas does not size itself to its children, so the image's size is copied to it
            // to reserve the space.
            this.ImagePanel.Width = this.SelectableImage.Width;
            this.ImagePanel.Height = this.SelectableImage.Height;
            this.ImagePanel.Children.Add(this.SelectableImage);
            this.Children.Add(this.ImagePanel);
            this.ratePanel = new DockPanel();
            this.ratePanel.Margin = new System.Windows.Thickness(0.0, 6.0, 0.0, 0.0);
            // With LastChildFill off, the rate icon added later keeps its left dock instead of
            // stretching over the edited marker.
            this.ratePanel.LastChildFill = false;
            this.ratePanel.SetBinding(System.Windows.UIElement.VisibilityProperty, VisibilitySource.RateBind);
            this.Children.Add(this.ratePanel);
            this.EditedImage = new OpacityImage();
            this.EditedImage.SetResourceReference(Shape.FillProperty, "ButtonBackround");
            this.EditedImage.OpacityMaskBrush = "EditedBrush";
            this.EditedImage.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            DockPanel.SetDock(this.EditedImage, Dock.Right);
            this.ratePanel.Children.Add(this.EditedImage);
            // Going through SetRate also writes the config file and calls
            // MainWindow.SetThumbnailVisibility for this card while it is still being built.
            this.SetRate(photo.ConfigInfo.RA);
            // Four columns, label, value, label, value, with the second taking the remaining
            // width. Row 0 holds EV and aperture, and row 1 holds ISO and shutter.
            Grid grid = new Grid();
            grid.SetBinding(System.Windows.UIElement.VisibilityProperty, VisibilitySource.ExposureBind);
            grid.Margin = new System.Windows.Thickness(0.0, 6.0, 0.0, 0.0);
            this.Children.Add(grid);
            grid.ColumnDefinitions.Add(new ColumnDefinition()
            {
                Width = new GridLength(0.0, GridUnitType.Auto)
            });
            grid.ColumnDefinitions.Add(new ColumnDefinition()
            {
                Width = new GridLength(1.0, GridUnitType.Star)
            });
            grid.ColumnDefinitions.Add(new ColumnDefinition()
            {
                Width = new GridLength(0.0, GridUnitType.Auto)
            });
            grid.ColumnDefinitions.Add(new ColumnDefinition()
            {
                Width = new GridLength(0.0, GridUnitType.Auto)
            });
            grid.RowDefinitions.Add(new RowDefinition()
            {
                Height = new GridLength(0.0, GridUnitType.Auto)
            });
            grid.RowDefinitions.Add(new RowDefinition()
            {
                Height = new GridLength(0.0, GridUnitType.Auto)
            });
            TextBlock evLabel = new TextBlock();
            // Labels are three quarters of the value size, rounded; for example 11.5 × 0.75 =
            // 8.625 becomes 9.
            evLabel.FontSize = Math.Round(thumbnailFontSize * 0.75);
            evLabel.Text = "EV ";
            evLabel.FontStyle = System.Windows.FontStyles.Italic;
            evLabel.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            Grid.SetColumn(evLabel, 0);
            Grid.SetRow(evLabel, 0);
            grid.Children.Add(evLabel);
            TextBlock evText = new TextBlock();
            evText.FontSize = thumbnailFontSize;
            evText.Text = photo.Info.EVString;
            evText.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            Grid.SetColumn(evText, 1);
            Grid.SetRow(evText, 0);
            grid.Children.Add(evText);
            TextBlock isoLabel = new TextBlock();
            isoLabel.FontSize = thumbnailFontSize;
            isoLabel.Text = "ISO ";
            isoLabel.FontStyle = System.Windows.FontStyles.Italic;
            isoLabel.FontSize = Math.Round(thumbnailFontSize * 0.75);
            isoLabel.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            Grid.SetColumn(isoLabel, 0);
            Grid.SetRow(isoLabel, 1);
            grid.Children.Add(isoLabel);
            TextBlock isoText = new TextBlock();
            isoText.FontSize = thumbnailFontSize;
            isoText.Text = photo.Info.IsoString;
            isoText.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            Grid.SetColumn(isoText, 1);
            Grid.SetRow(isoText, 1);
            grid.Children.Add(isoText);
            TextBlock apertureLabel = new TextBlock();
            apertureLabel.FontSize = Math.Round(thumbnailFontSize * 0.75);
            apertureLabel.Text = "ƒ";
            apertureLabel.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            Grid.SetColumn(apertureLabel, 2);
            Grid.SetRow(apertureLabel, 0);
            grid.Children.Add(apertureLabel);
            TextBlock apertureText = new TextBlock();
            apertureText.Text = photo.Info.ApertureString;
            apertureText.FontSize = thumbnailFontSize;
            apertureText.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            Grid.SetColumn(apertureText, 3);
            Grid.SetRow(apertureText, 0);
            grid.Children.Add(apertureText);
            // The "1/" prefix appears only for exposures shorter than one second; otherwise that
            // cell stays empty and ShutterString stands alone.
            if (photo.Info.ShutterLessOne) {
                TextBlock shutterLabel = new TextBlock();
                shutterLabel.Text = "1/";
                shutterLabel.FontSize = Math.Round(thumbnailFontSize * 0.75);
                shutterLabel.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                Grid.SetColumn(shutterLabel, 2);
                Grid.SetRow(shutterLabel, 1);
                grid.Children.Add(shutterLabel);
            }
            TextBlock shutterText = new TextBlock();
            shutterText.Text = photo.Info.ShutterString;
            shutterText.FontSize = thumbnailFontSize;
            shutterText.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            Grid.SetColumn(shutterText, 3);
            Grid.SetRow(shutterText, 1);
            grid.Children.Add(shutterText);
            DockPanel filePanel = new DockPanel();
            filePanel.Margin = new System.Windows.Thickness(0.0, 6.0, 0.0, 0.0);
            filePanel.LastChildFill = false;
            filePanel.SetBinding(System.Windows.UIElement.VisibilityProperty, VisibilitySource.FileBind);
            this.Children.Add(filePanel);
            TextBlock dimensionText = new TextBlock();
            dimensionText.Text = photo.Info.Width.ToString() + " x " + photo.Info.Height.ToString();
            dimensionText.FontSize = thumbnailFontSize;
            DockPanel.SetDock(dimensionText, Dock.Left);
            filePanel.Children.Add(dimensionText);
            TextBlock megabyteLabel = new TextBlock();
            megabyteLabel.Text = "MB";
            megabyteLabel.FontSize = Math.Round(thumbnailFontSize * 0.75);
            megabyteLabel.FontStyle = System.Windows.FontStyles.Italic;
            DockPanel.SetDock(megabyteLabel, Dock.Right);
            filePanel.Children.Add(megabyteLabel);
            TextBlock megabyteText = new TextBlock();
            // The integer division truncates, so values of 10 MB and above show whole megabytes,
            // for example 15,000,000 bytes gives 14. Smaller files use one decimal from the
            // floating-point value, for example 5,767,168 bytes gives "5.5". The invariant culture
            // keeps the point as the decimal separator in every locale.
            long megabytes = photo.Info.Length / 1024L / 1024L;
            megabyteText.Text = megabytes >= 10L ? megabytes.ToString(CultureInfo.InvariantCulture) : string.Format(CultureInfo.InvariantCulture, "{0,3:0.0}", new object[1]
            {
        (photo.Info.Length / 1024.0 / 1024.0)
            });
            megabyteText.FontSize = thumbnailFontSize;
            DockPanel.SetDock(megabyteText, Dock.Right);
            filePanel.Children.Add(megabyteText);
            // Bound to the same switch as the size row, so the size and name rows show or hide
            // together.
            StackPanel stackPanel = new StackPanel();
            stackPanel.Orientation = System.Windows.Controls.Orientation.Horizontal;
            stackPanel.SetBinding(System.Windows.UIElement.VisibilityProperty, VisibilitySource.FileBind);
            this.Children.Add(stackPanel);
            // The extension box takes no hit tests, so only the base name can be edited; its text
            // is added back when the rename handler builds the new path.
            TextBox fileExt = new TextBox();
            fileExt.FontSize = thumbnailFontSize;
            fileExt.IsHitTestVisible = false;
            fileExt.Background = Brushes.Transparent;
            fileExt.BorderThickness = Macro.Thickness0;
            fileExt.Text = System.IO.Path.GetExtension(photo.Info.FullName);
            this.fileName = new TextBox();
            this.fileName.FontSize = thumbnailFontSize;
            this.fileName.Background = Brushes.Transparent;
            this.fileName.BorderThickness = Macro.Thickness0;
            this.fileName.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            this.fileName.Text = System.IO.Path.GetFileNameWithoutExtension(photo.Info.FullName);
            // Every keystroke renames the file on disk at once, and FullName is updated afterwards
            // so the next rename starts from the new path. MoveTo throws if the target already
            // exists or the name is invalid, including an empty name. The throw is caught, so the
            // file and FullName keep the old path until a later keystroke gives a usable name.
            this.fileName.TextChanged += (TextChangedEventHandler)((S, E) =>
            {
                FileInfo fileInfo = new FileInfo(photo.Info.FullName);
                // For example, C:\p\a.jpg with the text changed to "ab" gives C:\p\ab.jpg.
                string newPath = fileInfo.DirectoryName + "\\" + this.fileName.Text + fileExt.Text;
                // Captured before the move because ConfigName is read again after FullName
                // changes, to get the destination for the settings file.
                string oldConfig = photo.Info.ConfigName;
                try
                {
                    fileInfo.MoveTo(newPath);
                    photo.Info.FullName = newPath;
                    // The settings file goes with the photo, so its edits are read back under the
                    // new name.
                    if (File.Exists(oldConfig)) File.Move(oldConfig, photo.Info.ConfigName);
                }
                catch (Exception) { }
            });
            this.fileName.GotKeyboardFocus += (KeyboardFocusChangedEventHandler)((S, E) => this.fileName.Background = Macro.TextBoxEditingBrush);
            this.fileName.LostKeyboardFocus += (KeyboardFocusChangedEventHandler)((S, E) => this.fileName.Background = Brushes.Transparent);
            // The name comes first so the extension box follows it on the same line.
            stackPanel.Children.Add(this.fileName);
            stackPanel.Children.Add(fileExt);
            // Date is docked left and time right, with the gap between them left empty.
            DockPanel originalPanel = new DockPanel();
            originalPanel.LastChildFill = false;
            originalPanel.Margin = new System.Windows.Thickness(0.0, 6.0, 0.0, 0.0);
            originalPanel.SetBinding(System.Windows.UIElement.VisibilityProperty, VisibilitySource.OriginalBind);
            this.Children.Add(originalPanel);
            TextBlock dateText = new TextBlock();
            dateText.Text = photo.Info.OriginalDate;
            dateText.FontSize = thumbnailFontSize;
            DockPanel.SetDock(dateText, Dock.Left);
            originalPanel.Children.Add(dateText);
            TextBlock timeText = new TextBlock();
            timeText.Text = photo.Info.OriginalTime;
            timeText.FontSize = thumbnailFontSize;
            DockPanel.SetDock(timeText, Dock.Right);
            originalPanel.Children.Add(timeText);
            // Shares the date row's switch, so dates and tags show together. LastChildFill stays
            // on here, so the tags box, added last, fills the width left beside the icon.
            DockPanel tagsPanel = new DockPanel();
            tagsPanel.Margin = new System.Windows.Thickness(0.0, 6.0, 0.0, 0.0);
            tagsPanel.SetBinding(System.Windows.UIElement.VisibilityProperty, VisibilitySource.OriginalBind);
            this.Children.Add(tagsPanel);
            OpacityImage iv = new OpacityImage();
            iv.SetResourceReference(Shape.FillProperty, "ButtonBackround");
            iv.OpacityMaskBrush = "TagsBrush";
            DockPanel.SetDock(iv, Dock.Left);
            iv.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            // Clicking the tags icon moves keyboard focus into the tags box.
            iv.MouseDown += (MouseButtonEventHandler)((s, e) => Keyboard.Focus((IInputElement)this.TagsEdit));
            iv.SetResourceReference(FrameworkElement.ToolTipProperty, "Tags");
            tagsPanel.Children.Add(iv);
            this.TagsEdit = new TextBox();
            this.TagsEdit.FontSize = thumbnailFontSize;
            this.TagsEdit.Text = photo.ConfigInfo.TA;
            this.TagsEdit.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            this.TagsEdit.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            this.TagsEdit.Background = Brushes.Transparent;
            this.TagsEdit.BorderThickness = new System.Windows.Thickness(0.0);
            // Every change is saved at once. Empty text is stored as null and anything else is
            // trimmed, so whitespace-only text such as "  " is stored as an empty string, not
            // null.
            this.TagsEdit.TextChanged += (TextChangedEventHandler)((sender, e) =>
            {
                string text = (sender as TextBox).Text;
                photo.ConfigInfo.TA = string.IsNullOrEmpty(text) ? (string)null : text.Trim();
                Tool.WriteConfigFile(photo);
            });
            this.TagsEdit.GotKeyboardFocus += (KeyboardFocusChangedEventHandler)((S, E) => this.TagsEdit.Background = Macro.TextBoxEditingBrush);
            this.TagsEdit.LostKeyboardFocus += (KeyboardFocusChangedEventHandler)((S, E) => this.TagsEdit.Background = Brushes.Transparent);
            DockPanel.SetDock(this.TagsEdit, Dock.Right);
            tagsPanel.Children.Add(this.TagsEdit);
            this.SelectableImage.ContextMenuOpening += new ContextMenuEventHandler(this.SelectableImage_ContextMenuOpening);
        }
        /// <summary>
        /// Clears tags and the action list before SetRate, so the config write inside SetRate
        /// already carries the cleared values. Setting the tags box to null also fires its
        /// TextChanged handler when it held text, which writes the config again.
        /// </summary>
        public void Reset() {
            this.Photo.ConfigInfo.TA = (string)null;
            this.Photo.ConfigInfo.SetActList(null);
            this.SetRate((short)0);
            this.TagsEdit.Text = (string)null;
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            if (this.Photo.ConfigInfo.TN != null) {
                this.Photo.ConfigInfo.TN = (string)null;
                // The config was written above while TN was still set, so it is written again.
                Zalvovex.Core.Tool.WriteConfigFile(this.Photo);
                mainWindow.UpdateTargetPanel();
            }

            // Refreshes the edited marker from IsEdited after the config has been cleared.
            this.SetEdited();
            if (mainWindow.SelectedThumbnail != this)
                return;

            // A selected card is reselected by calling the click handler directly with this card's
            // image as sender, so the main window picks up the reset values.
            mainWindow.LeftButtonDown(this.SelectableImage, null);
        }
        /// <summary>
        /// move is an offset into GroupStack, for example −1 or +1; a target outside the stack,
        /// such as +1 from the last group, returns without any change. For a card in group 1 of 4
        /// with move +1, TN becomes the file name of group 2's target photo, or "e" when that group
        /// has none.
        /// </summary>
        public void ChangeTargetPanel(int move) {
            TargetPanel targetPanel = (((this.Parent as WrapPanel).Parent as Grid).Parent as TargetPanel);
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            int i = mainWindow.GroupStack.Children.IndexOf(targetPanel) + move;
            if (i < 0 || i >= mainWindow.GroupStack.Children.Count)
                return;
            TargetPanel child = mainWindow.GroupStack.Children[i] as TargetPanel;
            this.Photo.ConfigInfo.TN = child.TargetPhoto == null
                ? "e"
                : System.IO.Path.GetFileName(child.TargetPhoto.Info.FullName);
            // The config is written before UpdateTargetPanel, so the new TN is already saved when
            // the main window reacts.
            Zalvovex.Core.Tool.WriteConfigFile(this.Photo);
            mainWindow.UpdateTargetPanel();
            if (mainWindow.SelectedThumbnail != this)
                return;
            mainWindow.LeftButtonDown(this.SelectableImage, null);
        }
        /// <summary>
        /// A new menu is built each time it opens, so the enabled states reflect the current
        /// groups. Reset and the rating items always appear; the previous and next items appear
        /// only when Macro.Ver is 0 or 4 and there is more than one group.
        /// </summary>
        private void SelectableImage_ContextMenuOpening(object sender, ContextMenuEventArgs e) {
            ContextMenu contextMenu = new ContextMenu();
            contextMenu.HasDropShadow = true;
            MenuItem resetItem = new MenuItem();
            resetItem.SetResourceReference(HeaderedItemsControl.HeaderProperty, "ResetMenu");
            resetItem.Click += new RoutedEventHandler((object S, RoutedEventArgs R) => this.Reset());
            contextMenu.Items.Add(resetItem);
            int groupIndex;
            if (Macro.Ver == 0 || Macro.Ver == 4) {
                MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
                if (mainWindow.GroupStack.Children.Count > 1) {
                    TargetPanel targetPanel = (((this.Parent as WrapPanel).Parent as Grid).Parent as TargetPanel);

                    groupIndex = mainWindow.GroupStack.Children.IndexOf(targetPanel);
                    contextMenu.Items.Add(new Separator());
                    MenuItem previousItem = new MenuItem();
                    previousItem.SetResourceReference(HeaderedItemsControl.HeaderProperty, "PreviousMenu");
                    MenuItem nextItem = new MenuItem();
                    nextItem.SetResourceReference(HeaderedItemsControl.HeaderProperty, "NextMenu");
                    previousItem.Click += new RoutedEventHandler((object S, RoutedEventArgs R) =>
                    {
                        this.ChangeTargetPanel(-1);
                        // SetEdited runs after the move so the marker follows the changed config.
                        this.SetEdited();
                    });
                    nextItem.Click += new RoutedEventHandler((object S, RoutedEventArgs R) =>
                    {
                        this.ChangeTargetPanel(1);
                        this.SetEdited();
                    });
                    // Previous is disabled in the first group and next in the last, matching the
                    // range check in ChangeTargetPanel.
                    previousItem.IsEnabled = groupIndex > 0;
                    nextItem.IsEnabled = groupIndex < mainWindow.GroupStack.Children.Count - 1;
                    contextMenu.Items.Add(previousItem);
                    contextMenu.Items.Add(nextItem);
                }
            }
            contextMenu.Items.Add(new Separator());

            MenuItem rejectItem = new MenuItem();
            rejectItem.SetResourceReference(HeaderedItemsControl.HeaderProperty, "RejectMenu");
            // Reject stores −1, which SetRate shows with the reject icon.
            rejectItem.Click += new RoutedEventHandler((object S, RoutedEventArgs R) => this.SetRate((short)-1));
            contextMenu.Items.Add(rejectItem);

            MenuItem noneItem = new MenuItem();
            noneItem.SetResourceReference(HeaderedItemsControl.HeaderProperty, "NoneMenu");
            noneItem.Click += new RoutedEventHandler((object S, RoutedEventArgs R) => this.SetRate((short)0));
            contextMenu.Items.Add(noneItem);

            MenuItem rate1Item = new MenuItem();
            // Both TextBlocks share the Grid's single cell; the leading tabs push the number to
            // the right of the glyphs.
            Grid rate1Header = new Grid();
            TextBlock rate1Stars = new TextBlock();
            rate1Stars.FontFamily = new System.Windows.Media.FontFamily("Wingdings");
            rate1Stars.Text = "«";
            rate1Header.Children.Add(rate1Stars);
            TextBlock rate1Number = new TextBlock();
            rate1Number.Text = "\t\t1";
            rate1Header.Children.Add(rate1Number);
            rate1Item.Header = rate1Header;
            rate1Item.Click += new RoutedEventHandler((object S, RoutedEventArgs R) => this.SetRate((short)1));
            contextMenu.Items.Add(rate1Item);
            MenuItem rate2Item = new MenuItem();
            Grid rate2Header = new Grid();
            TextBlock rate2Stars = new TextBlock();
            rate2Stars.FontFamily = new System.Windows.Media.FontFamily("Wingdings");
            rate2Stars.Text = "««";
            rate2Header.Children.Add(rate2Stars);
            TextBlock rate2Number = new TextBlock();
            rate2Number.Text = "\t\t2";
            rate2Header.Children.Add(rate2Number);
            rate2Item.Header = rate2Header;
            rate2Item.Click += new RoutedEventHandler((object S, RoutedEventArgs R) => this.SetRate((short)2));
            contextMenu.Items.Add(rate2Item);
            MenuItem rate3Item = new MenuItem();
            Grid rate3Header = new Grid();
            TextBlock rate3Stars = new TextBlock();
            rate3Stars.FontFamily = new System.Windows.Media.FontFamily("Wingdings");
            rate3Stars.Text = "«««";
            rate3Header.Children.Add(rate3Stars);
            TextBlock rate3Number = new TextBlock();
            rate3Number.Text = "\t\t3";
            rate3Header.Children.Add(rate3Number);
            rate3Item.Header = rate3Header;
            rate3Item.Click += new RoutedEventHandler((object S, RoutedEventArgs R) => this.SetRate((short)3));
            contextMenu.Items.Add(rate3Item);
            // The menu is opened directly and then attached to the image.
            contextMenu.IsOpen = true;
            (sender as FrameworkElement).ContextMenu = contextMenu;
        }
        /// <summary>
        /// Stores the rate, then updates the icon: 0 hides it, a negative value selects
        /// RejectBrush, and a positive value picks a brush by name, for example 2 gives
        /// "RateBrush2". It then asks MainWindow to update this card's visibility and writes the
        /// config, so every rate change is saved at once.
        /// </summary>
        public void SetRate(short val) {
            this.Photo.ConfigInfo.RA = val;
            if (this.Photo.ConfigInfo.RA == (short)0) {
                if (this.rateImage != null)
                    this.rateImage.Visibility = Visibility.Hidden;
            }
            else {
                if (this.rateImage == null) {
                    this.rateImage = new OpacityImage();
                    this.rateImage.SetResourceReference(Shape.FillProperty, "ButtonBackround");
                    this.rateImage.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                    DockPanel.SetDock(this.rateImage, Dock.Left);
                    this.ratePanel.Children.Add(this.rateImage);
                }
                if (this.Photo.ConfigInfo.RA < (short)0)
                    this.rateImage.OpacityMaskBrush = "RejectBrush";
                else {
                    this.rateImage.OpacityMaskBrush = "RateBrush" + this.Photo.ConfigInfo.RA.ToString();
                }
                this.rateImage.Visibility = Visibility.Visible;
            }
            (Application.Current.MainWindow as MainWindow).SetThumbnailVisibility(this);
            Zalvovex.Core.Tool.WriteConfigFile(this.Photo);
        }
        public void SetEdited() {
            // Hidden keeps the marker's space in the rate row, so hiding it does not shift the
            // rate icon.
            this.EditedImage.Visibility = this.Photo.ConfigInfo.IsEdited ? Visibility.Visible : Visibility.Hidden;
        }
    }
}

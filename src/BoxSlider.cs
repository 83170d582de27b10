/*
 * Builds a horizontal value slider: a drawn track in a star-sized column, a draggable thumb image
 * over it, an optional auto marker, and a numeric text box in an auto-sized second column. Every
 * input path (wheel, thumb drag, arrow keys, Enter, Escape, focus loss, and a click near the auto
 * marker) goes through SetValue. SetValue clamps to Minimum..Maximum, moves the thumb, raises
 * ValueChange when asked and rewrites the text. The track bitmap is regenerated from the Slider
 * resource when the track resizes or the main window reports a background change, and is cached in
 * Core.ObjectPool by width and colors. KeyName is expected to be set after construction: it loads
 * the thumb icon, insets the track, and UpdateText uses it to find the matching label.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace Zalvovex
{
    public class BoxSlider : Grid
    {
        GrayImage thumb;
        /// <summary>
        /// Bubbling routed event, so a container can handle value changes from every slider inside
        /// it with one handler; it is raised from SetValue with this slider as the source.
        /// </summary>
        private static readonly RoutedEvent ValueChangeEvent = EventManager.RegisterRoutedEvent("ValueChange", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BoxSlider));
        public event RoutedEventHandler ValueChange
        {
            add { AddHandler(ValueChangeEvent, value); }
            remove { RemoveHandler(ValueChangeEvent, value); }
        }
        public Core.DropShadowTrack Track { get; set; }
        public double Default { get; set; }
        /// <summary>
        /// Sample text that is measured in bold when the text box loads, to fix the box width; the
        /// default "-100" fits the default range.
        /// </summary>
        public string MaxLengthString { get; set; }
        /// <summary>
        /// When true, UpdateText leaves the text box weight alone instead of bolding non-default
        /// values.
        /// </summary>
        public bool CancelBold { get; set; }
        string _KeyName;
        public string KeyName
        {
            get
            {
                return _KeyName;
            }
            set
            {
                _KeyName = value;
                // Uses a resource reference to the icon of this key's Macro.ActData entry, so the
                // thumb image updates if that resource changes.
                thumb.SetResourceReference(GrayImage.SourceProperty, Macro.ActData[_KeyName].IconName);
                // Insets the track by about half the thumb width on each side, so the thumb can
                // sit centred over both ends; thumb.Width must already be known here.
                Track.Margin = new Thickness(thumb.Width / 2 - 2, 0, thumb.Width / 2 - 3, 0);
            }
        }
        public bool IsDouble { get; set; }
        public double Minimum { get; set; }
        public double Maximum { get; set; }
        public double SmallChange { get; set; }
        public double LargeChange { get; set; }
        /// <summary>
        /// Current value; SetValue writes it after clamping and then brings the thumb and text in
        /// line with it.
        /// </summary>
        public double DoubleValue { get; set; }
        public Color StartColor { get; set; }
        public Color EndColor { get; set; }
        TextBox textBox;
        public BoxSlider()
        {
            Minimum = -100;
            Maximum = 100;
            SmallChange = 1;
            LargeChange = 5;
            MaxLengthString = "-100";
            // A fully transparent StartColor selects the plain track-color rendering in
            // TrackSizeChanged instead of a gradient.
            StartColor = EndColor = Color.FromArgb(0, 0, 0, 0);
            // NaN means there is no auto point, so no marker is shown.
            _AutoPoint = double.NaN;

            ColumnDefinition cd;
            // Column 0 stretches for the track, thumb and auto marker; column 1 sizes itself to
            // the text box.
            cd = new ColumnDefinition(); cd.Width = new GridLength(100, GridUnitType.Star);
            this.ColumnDefinitions.Add(cd);
            cd = new ColumnDefinition(); cd.Width = new GridLength(100, GridUnitType.Auto);
            this.ColumnDefinitions.Add(cd);
            this.SetResourceReference(BackgroundProperty, "GridColor");

            // Each wheel notch moves the value by LargeChange in the wheel's direction, with
            // animation: from 10, one notch up gives 15, clamped to Maximum.
            this.MouseWheel += (s, e) => SetValue(DoubleValue + Math.Sign(e.Delta) * LargeChange, true, true, false);
            MouseDown += (s, e) =>
            {
                // A click within 5 units around the auto marker, but not on the thumb itself,
                // jumps the value to AutoPoint; clicks on the thumb are left to the drag handlers.
                if(autoPointImage != null)
                {
                    Point p = e.GetPosition(autoPointImage);
                    if(p.X > -5 && p.X < autoPointImage.Width + 5 && p.Y > -5 && p.Y < autoPointImage.Height + 5)
                    {
                        Point p2 = e.GetPosition(thumb);
                        if(p2.X < 0 || p2.X > thumb.Width || p2.Y < 0 || p2.Y > thumb.Height)
                            SetValue(_AutoPoint, true, true, false);
                    }
                }
            };
            // Moving keyboard focus to the main window's empty box makes the text box lose focus
            // when the pointer leaves, which commits any typed value through
            // TextBoxLostKeyboardFocus.
            this.MouseLeave += (s, e) =>
            {
                if(Application.Current.MainWindow != null)
                    Keyboard.Focus((Application.Current.MainWindow as MainWindow).EmptyFocusTextBox);
            };

            Track = new Core.DropShadowTrack() { SnapsToDevicePixels=true, UseLayoutRounding=true, HorizontalAlignment=HorizontalAlignment.Stretch, VerticalAlignment=VerticalAlignment.Center };
            // Nearest-neighbour scaling keeps the generated bitmap's pixels crisp if it is
            // stretched.
            RenderOptions.SetBitmapScalingMode(Track, BitmapScalingMode.NearestNeighbor);
            (Application.Current.MainWindow as MainWindow).BackgroundChange += new RoutedEventHandler(TrackSizeChanged);
            // Both track resizes and the main window's BackgroundChange rebuild the track bitmap,
            // so a slider can only be built once the application's main window is a MainWindow.
            Track.SizeChanged += new SizeChangedEventHandler(TrackSizeChanged);
            SetColumn(Track, 0);
            this.Children.Add(Track);

            textBox = new TextBox();
            textBox.Background = Brushes.Transparent; textBox.BorderThickness = new Thickness(0);
            textBox.ForceCursor = true; textBox.Cursor = System.Windows.Input.Cursors.Arrow;
            textBox.Text = "0"; textBox.HorizontalAlignment = HorizontalAlignment.Left; textBox.VerticalAlignment = VerticalAlignment.Center;
            textBox.Style = (Application.Current.MainWindow as MainWindow).Resources["NumberTextBoxStyle"] as Style;
            textBox.Loaded += (s, e) =>
            {
                // Fixes the box width to the bold width of MaxLengthString, so the column does not
                // resize as the digits or weight change; the current text and weight are restored
                // afterwards.
                string str = textBox.Text;
                FontWeight fontWeight = textBox.FontWeight;
                // Clearing Width to NaN lets Measure report the natural size instead of an earlier
                // fixed width.
                textBox.Width = double.NaN;
                textBox.Text = MaxLengthString; textBox.FontWeight = FontWeights.Bold;
                textBox.Measure(Macro.MaxSize);
                textBox.Width = textBox.DesiredSize.Width;
                textBox.Text = str;
                textBox.FontWeight = fontWeight;
            };
            // The text turns bold while editing, and select-all makes typing replace the whole
            // value.
            textBox.GotKeyboardFocus += (s, e) => { textBox.FontWeight = FontWeights.Bold;  textBox.SelectAll(); };
            // Handling the press stops the click from placing a caret, which would clear the
            // select-all done on focus.
            textBox.PreviewMouseLeftButtonDown += (s, e) => { System.Windows.Input.Keyboard.Focus(textBox); e.Handled = true; };
            textBox.LostKeyboardFocus += new KeyboardFocusChangedEventHandler(TextBoxLostKeyboardFocus);
            textBox.TextChanged += (s, e) => 
            {
                // Italic marks text that will not parse; a lone sign or decimal point stays
                // upright because a valid number can start with it.
                string str = textBox.Text.Trim();
                double d;
                textBox.FontStyle = str.Equals("-") || str.Equals("+") || str.Equals(".") || Double.TryParse(textBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? FontStyles.Normal : FontStyles.Italic;
            };       
            textBox.PreviewKeyDown += (s, e) =>
            {
                switch (e.Key)
                {
                    // Enter commits the same way as losing focus (the handler ignores its
                    // arguments), and the box keeps focus with its text selected.
                    case Key.Return:
                        TextBoxLostKeyboardFocus(null, null);
                        textBox.SelectAll();
                        e.Handled = true; break;
                    case Key.Escape:
                        // Passes the unchanged value, so only forceUpdateText takes effect: the
                        // box is rewritten from DoubleValue, the edit is discarded, and
                        // ValueChange is not raised.
                        SetValue(DoubleValue, false, false, true);
                        textBox.SelectAll();
                        e.Handled = true; break;
                    case Key.Up:
                        // Arrow keys step the value by SmallChange, with animation and the event.
                        SetValue(DoubleValue + SmallChange, true, true, false);
                        e.Handled = true; break;
                    case Key.Down:
                        SetValue(DoubleValue - SmallChange, true, true, false);
                        e.Handled = true; break;
                    default: break;
                }
            }; 
            SetColumn(textBox, 1);
            this.Children.Add(textBox);

            thumb = new GrayImage() {SnapsToDevicePixels=true, UseLayoutRounding=true};
            thumb.SetResourceReference(GrayImage.GrayProperty, "ThumbColor");
            thumb.HorizontalAlignment = HorizontalAlignment.Left; thumb.VerticalAlignment = VerticalAlignment.Center;
            // At drag start, the pointer X is taken relative to the parent rather than the thumb,
            // because the thumb itself moves as its margin changes.
            thumb.MouseDown += (s, e) => { thumb.CaptureMouse(); thumbX = e.GetPosition(this.Parent as IInputElement).X; thumbStartValue = DoubleValue; };
            thumb.MouseUp += (s,e) => { Mouse.Capture(null); };
            thumb.MouseMove += (s, e) =>
            {
                if(thumb.IsMouseCaptured)
                {
                    double dis = e.GetPosition(this.Parent as IInputElement).X - thumbX;
                    // Maps pointer distance to value over the usable track width (ActualWidth
                    // minus a 3-unit inset at each end): with a 206-wide track and range
                    // -100..100, dragging 50 to the right adds 50/200*200 = 50.
                    double val = thumbStartValue + dis / (Track.ActualWidth - 6) * (Maximum - Minimum);
                    // Not animated, so the thumb follows the pointer directly.
                    SetValue(val, true);
                }
            };
            SetColumn(thumb, 0);
            // The thumb is added last so it draws above the track and the auto marker.
            this.Children.Add(thumb);
        }

        /// <summary>
        /// Stretches the Slider resource to the track width: its left and right halves are kept as
        /// end caps, and its middle column is repeated between them.
        /// </summary>
        void TrackSizeChanged(object sender, RoutedEventArgs e)
        {
            Color TrackColor = (Color)Application.Current.FindResource("TrackDrpShadowColor");
            // Cache key that combines the width, the gradient colors and the shadow color, so
            // sliders with the same look share one frozen bitmap.
            int key = ((((Track.ActualWidth.GetHashCode()) * 33 + StartColor.GetHashCode()) * 33 + EndColor.GetHashCode()) * 33 + TrackColor.GetHashCode());
            Track.Source = Core.ObjectPool.Get(key) as BitmapSource;
            // A null from the pool means no bitmap is cached yet, so one is built here and added.
            if (Track.Source == null)
            {
                BitmapImage slider = Application.Current.FindResource("Slider") as System.Windows.Media.Imaging.BitmapImage;
                byte[] srcArray = new byte[4 * slider.PixelWidth * slider.PixelHeight];
                slider.CopyPixels(srcArray, 4 * slider.PixelWidth, 0);
                // The width is never less than the source image width, so both caps always fit.
                int physicsWidth = Math.Max(Core.Tool.GetPhysicsSize(Track.ActualWidth), slider.PixelWidth);
                byte[] dstArray = new byte[4 * physicsWidth * slider.PixelHeight];
                int rightCapShift = physicsWidth - slider.PixelWidth;
                for(int i=0;i<slider.PixelHeight;i++)
                    for (int j = 0; j < physicsWidth; j++)
                    {
                        int x;
                        // Column mapping, for example with a source 10 wide and a target 50 wide:
                        // target columns 0-4 copy source 0-4, 45-49 copy source 5-9 (shift 40),
                        // and 5-44 all repeat source column 5.
                        if (j < slider.PixelWidth / 2)
                            x = j;
                        else if (j >= physicsWidth - slider.PixelWidth / 2)
                            x = j - rightCapShift;
                        else
                            x = slider.PixelWidth / 2;
                        // Without a gradient, every pixel takes the track color and uses the
                        // source pixel's first (blue) byte as its alpha.
                        if(StartColor.A == 0)
                        {
                            dstArray[(i * physicsWidth + j) * 4] = TrackColor.B;
                            dstArray[(i * physicsWidth + j) * 4 + 1] = TrackColor.G;
                            dstArray[(i * physicsWidth + j) * 4 + 2] = TrackColor.R;
                            dstArray[(i * physicsWidth + j) * 4 + 3] = srcArray[(i * slider.PixelWidth + x) * 4];
                        }
                        else
                        {
                            // In the gradient case, k runs from 0 at the left edge toward 1 at the
                            // right, blending StartColor into EndColor; the whole color, alpha
                            // included, is then scaled by (source alpha minus source blue)/255, so
                            // a pixel with alpha 255 and blue 0 gets the full blend.
                            float k = (float)j / physicsWidth;
                            Color newColor = (StartColor * (1 - k) + EndColor * k) * ((srcArray[(i * slider.PixelWidth + x) * 4 +3] - srcArray[(i * slider.PixelWidth + x) * 4]) / 255f);
                            dstArray[(i * physicsWidth + j) * 4] = newColor.B;
                            dstArray[(i * physicsWidth + j) * 4 + 1] = newColor.G;
                            dstArray[(i * physicsWidth + j) * 4 + 2] = newColor.R;
                            dstArray[(i * physicsWidth + j) * 4 + 3] = newColor.A;
                        }
                    }
                // Creates a Bgra32 bitmap at 96 DPI with a stride of 4 bytes per pixel; it is
                // frozen before pooling so the shared bitmap cannot change.
                Track.Source = BitmapSource.Create(physicsWidth, slider.PixelHeight, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, dstArray, physicsWidth * 4);
                Track.Source.Freeze();
                Core.ObjectPool.Add(key, Track.Source);
            }
            Track.InvalidateVisual();
            // The thumb and auto marker positions depend on Track.ActualWidth, so both are
            // recomputed after every rebuild.
            SetThumbPoint(false);
            SetAutoPointImage();
        }
        void UpdateText()
        {
            // Rounds the value for display: 3.456 shows as 3.46 when IsDouble is set, and as 3
            // otherwise.
            double value = IsDouble ? Math.Round(DoubleValue, 2) : (int)Math.Round(DoubleValue);
            textBox.Text = value.ToString(CultureInfo.InvariantCulture);
            if (!CancelBold)
                textBox.FontWeight = DoubleValue == Default ? FontWeights.Normal : FontWeights.Bold;
            // Copies the default state onto the first sibling SliderTextBlock with the same
            // KeyName; Parent must be a Panel and KeyName must be set.
            foreach(UIElement uie in (this.Parent as Panel).Children)
            {
                SliderTextBlock stb = uie as SliderTextBlock;
                if(stb != null && KeyName.Equals(stb.KeyName))
                {
                    stb.SetNormalWeight(DoubleValue == Default);
                    break;
                }
            }
        }
        public void SetValue(double val, bool raiseEvent, bool isAnimation, bool forceUpdateText)
        {
            // Clamps the value, then updates: with Maximum 100, a value of 130 becomes 100, and if
            // the value was already 100 nothing happens unless forceUpdateText is set. The event
            // is raised before UpdateText, so handlers see the new DoubleValue while the box still
            // shows the old text.
            double oldValue = DoubleValue;
            DoubleValue = Math.Min(Maximum, Math.Max(Minimum, val));
            if(oldValue != DoubleValue)
            {
                SetThumbPoint(isAnimation);
                if(raiseEvent)
                    this.RaiseEvent(new RoutedEventArgs(ValueChangeEvent, this));
                UpdateText();
            }
            else if(forceUpdateText)
                UpdateText();
        }
        public void SetValue(double val, bool raiseEvent)
        {
            // Shorthand that sets the value without animation or a forced text update.
            SetValue(val, raiseEvent, false, false);
        }
        public void SetValue(double val)
        {
            SetValue(val, false, false, false);
        }
        void TextBoxLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            double val;
            // Parses with the invariant culture, matching the text written by UpdateText;
            // forceUpdateText reformats input equal to the current value, so 5.0 typed over 5
            // shows as 5, and unparsable text is replaced by the current value.
            if(Double.TryParse(textBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out val))
            {
                SetValue(val, true, true, true);
            }
            else
                UpdateText();
        }
        void SetThumbPoint(bool isAnimation)
        {
            // Centres the thumb at the value's fraction of the usable width, offset by the track's
            // left margin and its 3-unit inset. For value 0 in -100..100 on a 206-wide track, this
            // gives 100 + margin + 3, minus half the thumb's image width as converted by
            // Core.Tool.GetLogicSize.
            Thickness newMargin = new Thickness((DoubleValue - Minimum) / (Maximum - Minimum) * (Track.ActualWidth - 6) + Track.Margin.Left + 3 - Core.Tool.GetLogicSize(thumb.Source.PixelWidth) / 2, 0, 0, 0);
            if (isAnimation)
            {
                ThicknessAnimation ani = new ThicknessAnimation(newMargin, new Duration(TimeSpan.FromMilliseconds(100)));
                ani.Completed += (s, e) =>
                {
                    // Removing the animation and setting Margin to its end value releases the
                    // property; a finished animation otherwise keeps holding Margin, and later
                    // direct assignments would not show.
                    thumb.BeginAnimation(MarginProperty, null);
                    thumb.Margin = ani.To.Value;
                };
                thumb.BeginAnimation(MarginProperty, ani);
            }
            else
                thumb.Margin = newMargin;
        }
        /// <summary>
        /// Pointer X relative to the parent, and the value, recorded at the start of a thumb drag.
        /// </summary>
        double thumbX;
        double thumbStartValue;
        double _AutoPoint;
        ExactImage autoPointImage;
        /// <summary>
        /// Setting this places the marker, or hides it for NaN, at once; the value is not clamped
        /// to the range.
        /// </summary>
        public double AutoPoint
        {
            get
            {
                return _AutoPoint;
            }
            set
            {
                _AutoPoint = value;
                SetAutoPointImage();
            }
        }
        private void SetAutoPointImage()
        {
            if (double.IsNaN(_AutoPoint))
            {
                if (autoPointImage != null)
                    autoPointImage.Visibility = Visibility.Collapsed;
            }
            else
            {
                if (autoPointImage == null)
                {
                    // The marker is created on first use only.
                    autoPointImage = new ExactImage();
                    autoPointImage.ToolTip = "Auto";
                    BitmapImage bitImg = Application.Current.FindResource("Slider") as System.Windows.Media.Imaging.BitmapImage;
                    int h = bitImg.PixelHeight;
                    // Builds a strip 4 pixels wide and as tall as the Slider image, with each row
                    // repeating the same four pixels of fixed color and alpha.
                    byte[] b = new byte[4 * h * 4];
                    for (int i = 0; i < h; i++)
                    {
                        b[i * 4 * 4] = b[i * 4 * 4 + 1] = b[i * 4 * 4 + 2] = 0;
                        b[i * 4 * 4 + 3] = 40;
                        b[(i * 4 + 1) * 4] = b[(i * 4 + 1) * 4 + 1] = b[(i * 4 + 1) * 4 + 2] = 0;
                        b[(i * 4 + 1) * 4 + 3] = 80;
                        b[(i * 4 + 2) * 4] = b[(i * 4 + 2) * 4 + 1] = b[(i * 4 + 2) * 4 + 2] = 255;
                        b[(i * 4 + 2) * 4 + 3] = 20;
                        b[(i * 4 + 3) * 4] = b[(i * 4 + 3) * 4 + 1] = b[(i * 4 + 3) * 4 + 2] = 255;
                        b[(i * 4 + 3) * 4 + 3] = 10;
                    }
                    autoPointImage.Source = BitmapSource.Create(4, h, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, b, 4 * System.Windows.Media.PixelFormats.Bgra32.BitsPerPixel / 8);
                    autoPointImage.Source.Freeze();
                    autoPointImage.HorizontalAlignment = HorizontalAlignment.Left;
                    autoPointImage.VerticalAlignment = VerticalAlignment.Center;
                    autoPointImage.SnapsToDevicePixels = true;
                    autoPointImage.UseLayoutRounding = true;
                    SetColumn(autoPointImage, 0);
                    // Inserted right after Track so it draws above the track but beneath the text
                    // box and the thumb.
                    this.Children.Insert(this.Children.IndexOf(Track) + 1, autoPointImage);
                }
                // Positioned with the same formula as the thumb, centred on AutoPoint.
                autoPointImage.Margin = new Thickness((_AutoPoint - Minimum) / (Maximum - Minimum) * (Track.ActualWidth - 6) + Track.Margin.Left + 3 - Core.Tool.GetLogicSize(autoPointImage.PixelWidth) / 2, 0, 0, 0);
                autoPointImage.Visibility = Visibility.Visible;
            }
        }
    }
}

/*
 * Draws one of three gradient backgrounds behind a histogram and lets the user drag out a
 * horizontal range, which is passed to the main window's zoom view as a mask. The `PanelType`
 * setter builds the visual child for the chosen type, and `SizeChanged` then sizes it to the
 * panel, or rasterises a hue strip for type 3. Mouse handlers share `histogramStartX`, two dimming
 * rectangles and one brush: a drag sets the mask widths and the zoom view's fractional range, and
 * release fades the rectangles out and clears the zoom mask.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

using Zalvovex.Core;

namespace Zalvovex
{
    public class BarHistogramPanel : Canvas
    {
        /// <summary>
        /// Drag anchor in logical units, or -1 when no drag is in progress; `MouseMove` treats any
        /// negative value as "start a new drag here".
        /// </summary>
        double histogramStartX;

        public BarHistogramPanel()
        {
            histogramStartX = -1;
            IsHitTestVisible = true;
            Background = Brushes.Transparent;
            // Both mask rectangles share this one brush, so a single colour animation fades them
            // in or out together; it starts fully transparent.
            SolidColorBrush maskBrush = new SolidColorBrush(Color.FromArgb(0, 50, 50, 50));
            Rectangle maskLeft = new Rectangle();
            Rectangle maskRight = new Rectangle();
            maskLeft.Fill = maskRight.Fill = maskBrush;
            maskLeft.Visibility = maskRight.Visibility = Visibility.Collapsed;
            SetLeft(maskLeft, 0);
            SetTop(maskLeft, 0);
            SetTop(maskRight, 0);
            Children.Add(maskLeft);
            Children.Add(maskRight);

            // `PanelType` must already be 1, 2 or 3 when the panel first gets a real size, or this
            // handler throws for the default value 0.
            SizeChanged += (s, e) =>
            {
                if (Double.IsNaN(ActualWidth) || ActualWidth <= 0 || Double.IsNaN(ActualHeight) || ActualHeight <= 0)
                    return;

                switch (PanelType)
                {
                    case 1:
                    case 2:
                        LumRectangle.Width = ActualWidth;
                        LumRectangle.Height = ActualHeight;
                        break;
                    case 3:
                        // Nine IPT colours at lightness 0.5 on a closed hue loop; entries 0 and 8
                        // are identical, so the strip's left and right edges match.
                        Srgb[] hueLut = new Srgb[9];
                        hueLut[3] = new Ipt(0.5, -0.200263800254559, 0).ToXyz65().ToSrgb();
                        hueLut[2] = new Ipt(0.5, -0.170504000253703, -0.170504000253703).ToXyz65().ToSrgb();
                        hueLut[1] = new Ipt(0.5, 0, -0.657158300180457).ToXyz65().ToSrgb();
                        hueLut[0] = new Ipt(0.5, 0.364338900259277, -0.364338900259277).ToXyz65().ToSrgb();
                        hueLut[8] = new Ipt(0.5, 0.364338900259277, -0.364338900259277).ToXyz65().ToSrgb();
                        hueLut[7] = new Ipt(0.5, 0.592302600214594, 0).ToXyz65().ToSrgb();
                        hueLut[6] = new Ipt(0.5, 0.451637700261787, 0.451637700261787).ToXyz65().ToSrgb();
                        hueLut[5] = new Ipt(0.5, 0, 0.388752900259979).ToXyz65().ToSrgb();
                        hueLut[4] = new Ipt(0.5, -0.273606400256668, 0.273606400256668).ToXyz65().ToSrgb();

                        int imgWidth = Tool.GetPhysicsSize(ActualWidth), imgHeight = Tool.GetPhysicsSize(ActualHeight);
                        byte[] buf = new byte[imgWidth * imgHeight * 4];
                        // Rows run in parallel, which works because each row writes only its own
                        // `imgWidth * 4` byte slice of `buf`.
                        ParallelHelper.For(0, imgHeight, y =>
                        {
                            // Alpha depends only on the row and is bounded by 8 and 160, so
                            // opacity varies from top to bottom while hue varies across.
                            int alpha = (int)Tool.GetRangeValue(0, imgHeight - 1, y, 8, 160);
                            for (int x = 0; x < imgWidth; x++)
                            {
                                double cIndex = Tool.GetRangeValue(0, imgWidth - 1, x, 0, 8);
                                // Without this clamp, a `cIndex` of 8 at the last column would
                                // make `cIndexInt + 1` equal 9, past the end of the nine-entry
                                // table.
                                int cIndexInt = Math.Min(7, (int)cIndex);
                                // Each channel is interpolated between the two neighbouring table
                                // entries, using `cIndex` as the position between `cIndexInt` and
                                // `cIndexInt + 1`.
                                Srgb srgb = new Srgb(
                                    Tool.GetRangeValue(cIndexInt, cIndexInt + 1, cIndex, hueLut[cIndexInt].RC, hueLut[cIndexInt + 1].RC),
                                    Tool.GetRangeValue(cIndexInt, cIndexInt + 1, cIndex, hueLut[cIndexInt].GC, hueLut[cIndexInt + 1].GC),
                                    Tool.GetRangeValue(cIndexInt, cIndexInt + 1, cIndex, hueLut[cIndexInt].BC, hueLut[cIndexInt + 1].BC));
                                buf[(y * imgWidth + x) * 4 + 0] = srgb.B8;
                                buf[(y * imgWidth + x) * 4 + 1] = srgb.G8;
                                buf[(y * imgWidth + x) * 4 + 2] = srgb.R8;
                                buf[(y * imgWidth + x) * 4 + 3] = (byte)alpha;
                            }
                        });
                        HueImage.Source = BitmapSource.Create(imgWidth, imgHeight, Tool.DpiRatio * 96, Tool.DpiRatio * 96, PixelFormats.Bgra32, null, buf, imgWidth * 4);
                        // Freezing makes the bitmap immutable, which WPF can render without
                        // tracking changes.
                        HueImage.Source.Freeze();
                        HueImage.Clip = new RectangleGeometry(new Rect(0, 0, 0.1, 0.1), 0, 0);
                        break;
                    default:
                        throw new ArgumentException("PanelType error.");
                }

                // The masks are sized to the full panel here; `MouseMove` later narrows them to
                // the unselected parts.
                maskLeft.Width = maskRight.Width = ActualWidth;
                maskLeft.Height = maskRight.Height = ActualHeight;
            };
            // Records the anchor and captures the mouse so that moves and the release still arrive
            // when the pointer leaves the panel.
            MouseDown += delegate(object s, MouseButtonEventArgs e)
            {
                Point p = e.GetPosition(this);
                histogramStartX = p.X;
                CaptureMouse();
            };
            // Ends the drag: it resets the anchor, fades the masks out over 50 ms and clears the
            // zoom view's mask.
            MouseUp += delegate(object s, MouseButtonEventArgs e)
            {
                histogramStartX = -1;
                Mouse.Capture(null);
                ColorAnimation colorAnimation = new ColorAnimation();
                colorAnimation.To = Color.FromArgb(0, 50, 50, 50);
                colorAnimation.Duration = new Duration(TimeSpan.FromMilliseconds(50));
                // Collapsing only after the fade completes lets the 50 ms fade-out stay visible.
                colorAnimation.Completed += (xs, xe) =>
                {
                    maskLeft.Visibility = maskRight.Visibility = Visibility.Collapsed;
                };
                colorAnimation.Freeze();
                maskBrush.BeginAnimation(SolidColorBrush.ColorProperty, colorAnimation);

                MainWindow mw = Application.Current.MainWindow as MainWindow;
                // `MaskType` 0 with start and end 0 clears the mask selection in the zoom view
                // before it redraws.
                mw.zoomView.MaskType = 0;
                mw.zoomView.MaskStart = mw.zoomView.MaskEnd = 0;
                mw.zoomView.UpdateZoomView(false);
            };
            MouseMove += (s, e) =>
            {
                if (e.LeftButton != MouseButtonState.Pressed)
                    return;

                Point p = e.GetPosition(this);
                // A negative anchor here means the button was already down without a recorded
                // `MouseDown` on this panel, so the first move becomes the anchor.
                if (histogramStartX < 0)
                {
                    histogramStartX = p.X;
                    // Within 5 logical units of either edge, the anchor snaps to that edge so a
                    // selection can reach the full end of the bar.
                    double d = Tool.GetLogicSize(5);
                    if (histogramStartX < d)
                        histogramStartX = 0;
                    else if (histogramStartX > ActualWidth - d)
                        histogramStartX = ActualWidth;
                    CaptureMouse();
                }
                else
                {
                    // This orders anchor and pointer so that `start <= end`, whichever way the
                    // user drags, and clamps both to the panel width.
                    double start = Math.Max(0, Math.Min(histogramStartX, p.X));
                    double end = Math.Min(ActualWidth, Math.Max(histogramStartX, p.X));
                    maskLeft.Width = start;
                    // The right mask covers everything from `end` to the panel's right edge.
                    maskRight.Width = ActualWidth - end;
                    SetLeft(maskRight, end);
                    // A fade-in is started only on the first frame of a drag; later moves just
                    // resize the already visible masks.
                    if (!maskLeft.IsVisible)
                    {
                        maskLeft.Visibility = maskRight.Visibility = Visibility.Visible;
                        ColorAnimation colorAnimation = new ColorAnimation();
                        colorAnimation.To = Color.FromArgb(176, 50, 50, 50);
                        colorAnimation.Duration = new Duration(TimeSpan.FromMilliseconds(50));
                        colorAnimation.Freeze();
                        maskBrush.BeginAnimation(SolidColorBrush.ColorProperty, colorAnimation);
                    }

                    MainWindow mw = Application.Current.MainWindow as MainWindow;
                    switch (PanelType)
                    {
                        case 1:
                        case 2:
                            mw.zoomView.MaskType = 1;
                            // Range is given as fractions of the width, e.g. start 50 and end 150
                            // on a 200-wide panel give 0.25 and 0.75.
                            mw.zoomView.MaskStart = start / ActualWidth;
                            mw.zoomView.MaskEnd = end / ActualWidth;
                            break;
                        case 3:
                            // The position is shifted by 1.375 and wrapped into [0, 1). Example:
                            // start 0.5 gives m 0.875 and end 0.75 gives n 0.625. Because m > n,
                            // the result is type 2 with range 0.625 to 0.875. With start 0.25 and
                            // end 0.75, m is 0.125 and n is 0.625, which gives type 3.
                            double m = 1.375 - start / ActualWidth;
                            m = (m < 1) ? m : m - 1;
                            double n = 1.375 - end / ActualWidth;
                            n = (n < 1) ? n : n - 1;
                            if (m > n)
                            {
                                mw.zoomView.MaskType = 2;
                                mw.zoomView.MaskStart = n;
                                mw.zoomView.MaskEnd = m;
                            }
                            else
                            {
                                mw.zoomView.MaskType = 3;
                                mw.zoomView.MaskStart = m;
                                mw.zoomView.MaskEnd = n;
                            }
                            break;
                        default:
                            throw new ArgumentException("PanelType error.");
                    }
                    mw.zoomView.UpdateZoomView(false);
                }
            };
        }

        private int _PanelType;
        public int PanelType
        {
            set
            {
                // Each assignment creates and adds a new child, so this should be set once, before
                // the panel is sized.
                _PanelType = value;
                switch (value)
                {
                    case 1:
                        LumRectangle = new Rectangle();
                        // Vertical gradient from translucent black at the top to translucent white
                        // at the bottom; freezing it lets it be shared and not tracked.
                        LumRectangle.Fill = new LinearGradientBrush(Color.FromArgb(96, 0, 0, 0), Color.FromArgb(96, 255, 255, 255), new Point(0, 0), new Point(0, 1));
                        LumRectangle.Fill.Freeze();
                        LumRectangle.Clip = new RectangleGeometry(new Rect(0, 0, 0.1, 0.1), 0, 0);
                        LumRectangle.RadiusX = LumRectangle.RadiusY = Macro.Pixel1 * 3;
                        LumRectangle.UseLayoutRounding = true;
                        LumRectangle.SnapsToDevicePixels = true;
                        // The drop shadow is applied to the whole panel, not only to the gradient
                        // rectangle.
                        DropShadowEffect effect = new DropShadowEffect();
                        effect.BlurRadius = Macro.Pixel1;
                        effect.ShadowDepth = Macro.Pixel1 * 1.25;
                        effect.Freeze();
                        Effect = effect;
                        Children.Add(LumRectangle);
                        break;
                    case 2:
                        LumRectangle = new Rectangle();
                        // The fill comes from the `LumBarHistogram` resource and follows it if
                        // that resource changes.
                        LumRectangle.SetResourceReference(Shape.FillProperty, "LumBarHistogram");
                        LumRectangle.Clip = new RectangleGeometry(new Rect(0, 0, 0.1, 0.1), 0, 0);
                        Children.Add(LumRectangle);
                        break;
                    case 3:
                        // For type 3, no image content exists until the first `SizeChanged` builds
                        // the bitmap.
                        HueImage = new ExactImage();
                        Children.Add(HueImage);
                        break;
                    default:
                        throw new ArgumentException("PanelType error.");
                }
            }
            get
            {
                return _PanelType;
            }
        }
        public ExactImage HueImage { get; set; }
        public Rectangle LumRectangle { get; set; }
    }
}

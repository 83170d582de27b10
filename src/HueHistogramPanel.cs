/*
 * Draws a square hue wheel with a centre crosshair and lets the user drag a round handle to set
 * the main window's green–magenta and blue–yellow sliders, or drag across the wheel to pick an
 * angular range that the zoom view uses as a mask. The constructor builds every child once and
 * wires the handlers, and SizeChanged rebuilds the wheel bitmap and moves the crosshair whenever
 * both sizes are positive. The handle and the panel share mouse capture: the handle captures
 * itself and marks its press and release handled so the panel's own handlers don't run, and the
 * panel's move handler ignores moves while the handle holds capture. The press, move and cancel
 * handlers share maskStart. SetAdjustPoint places the handle from slider values, which reverses
 * the drag mapping.
 */
using Zalvovex.Core;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Zalvovex
{
    public class HueHistogramPanel : Canvas
    {
        public HueHistogramPanel()
        {
            this.SnapsToDevicePixels = this.UseLayoutRounding = true;
            this.Background = Brushes.Transparent;

            #region 两条中线
            Line xLineShadow = new Line();
            Line xLineLight = new Line();
            Line yLineShadow = new Line();
            Line yLineLight = new Line();
            // Each axis gets a shadow line and a light line. SizeChanged later sets their lengths
            // and offsets the light line one pixel from its shadow.
            xLineShadow.StrokeThickness = xLineLight.StrokeThickness = yLineShadow.StrokeThickness = yLineLight.StrokeThickness = Macro.Pixel2;
            xLineShadow.SetResourceReference(Shape.StrokeProperty, "HueHorShadow");
            xLineLight.SetResourceReference(Shape.StrokeProperty, "HueHorLight");
            yLineShadow.SetResourceReference(Shape.StrokeProperty, "HueVerShadow");
            yLineLight.SetResourceReference(Shape.StrokeProperty, "HueVerLight");
            xLineShadow.X1 = xLineShadow.Y1 = xLineShadow.Y2 = xLineLight.X1 = xLineLight.Y1 = xLineLight.Y2 = yLineShadow.X1 = yLineShadow.X2 = yLineShadow.Y1 = yLineLight.X1 = yLineLight.X2 = yLineLight.Y1 = 0;
            this.Children.Add(xLineShadow);
            this.Children.Add(xLineLight);
            this.Children.Add(yLineShadow);
            this.Children.Add(yLineLight);
            #endregion

            #region 色环
            Canvas hueImagePanel = new Canvas();
            DropShadowEffect hueShadow = new DropShadowEffect() { RenderingBias = RenderingBias.Performance, BlurRadius = Macro.Pixel1, ShadowDepth = Macro.Pixel1 * 1.5 };
            hueShadow.Freeze();
            hueImagePanel.Effect = hueShadow;
            // The wheel image sits inside its own canvas so the drop shadow applies to that canvas
            // and not to the whole panel.
            this.Children.Add(hueImagePanel);
            this.HueImage = new ExactImage();
            hueImagePanel.Children.Add(this.HueImage);
            #endregion

            #region 遮罩
            SolidColorBrush maskBrush = new SolidColorBrush(Color.FromArgb(128, 50, 50, 50));
            Rectangle mask = new Rectangle();
            mask.Fill = maskBrush;
            // The mask starts hidden. The move handler shows it and fades the brush in, and
            // cancelOperation fades the brush out and hides it again.
            mask.Visibility = Visibility.Hidden;
            this.Children.Add(mask);
            #endregion

            #region 十字圆点
            adjustColor = new Ellipse();
            adjustColor.Width = adjustColor.Height = 12;
            adjustColor.Fill = new SolidColorBrush(Color.FromArgb(128, 255, 255, 255));
            DropShadowEffect adjustShadow = new DropShadowEffect() { ShadowDepth = 2 };
            adjustShadow.Freeze();
            adjustColor.Effect = adjustShadow;
            // Marking the press handled stops it from bubbling to the panel's MouseDown. Without
            // this, grabbing the handle would also start a mask drag.
            adjustColor.MouseDown += (xs, xe) =>
            {
                adjustColor.CaptureMouse();
                xe.Handled = true;
            };
            adjustColor.MouseUp += (xs, xe) =>
            {
                Mouse.Capture(null);
                xe.Handled = true;
            };
            adjustColor.MouseMove += (xs, xe) =>
            {
                if (Mouse.Captured == adjustColor)
                {
                    Point p = xe.GetPosition(this);
                    // The pointer is clamped to the panel first, so dragging past an edge pins the
                    // value at the end of its range. The Y target range runs from 100 at the top
                    // to -100 at the bottom, which is the reverse of the X range.
                    double gm = Tool.GetRangeValue(0, this.Height, Math.Min(this.Height, Math.Max(0, p.Y)), 100, -100);
                    double by = Tool.GetRangeValue(0, this.Width, Math.Min(this.Width, Math.Max(0, p.X)), -100, 100);
                    MainWindow main = Application.Current.MainWindow as MainWindow;
                    // The true argument is passed to SetValue on both sliders. SetAdjustPoint
                    // takes the same two values and maps them back to a position.
                    main.GreenMagentaSlider.SetValue(gm, true);
                    main.BlueYellowSlider.SetValue(by, true);
                }
            };
            this.Children.Add(adjustColor);
            #endregion

            #region 遮罩
            // Shared by the panel's MouseUp. It resets maskStart to the (-1,-1) sentinel, clears
            // the zoom view's mask fields, and fades the brush alpha to 0 over 50 ms before hiding
            // the mask.
            MouseButtonEventHandler cancelOperation = (s, e) =>
            {
                maskStart = new Point(-1, -1);
                Mouse.Capture(null);
                MainWindow main = Application.Current.MainWindow as MainWindow;
                main.zoomView.MaskType = 0;
                main.zoomView.MaskStart = 0;
                main.zoomView.MaskEnd = 0;
                main.zoomView.UpdateZoomView(false);
                ColorAnimation ani = new ColorAnimation();
                ani.To = Color.FromArgb(0, 50, 50, 50);
                ani.Duration = TimeSpan.FromMilliseconds(50);
                ani.Completed += (xs, xe) => mask.Visibility = Visibility.Hidden;
                ani.Freeze();
                maskBrush.BeginAnimation(SolidColorBrush.ColorProperty, ani);
                e.Handled = true;
            };

            this.MouseDown += (s, e) =>
            {
                // Pressing the panel anchors one side of the wedge. Capture keeps moves and the
                // release arriving after the pointer leaves the panel.
                maskStart = e.GetPosition(this);
                this.CaptureMouse();
                e.Handled = true;
            };
            this.MouseUp += cancelOperation;
            this.MouseMove += (s, e) =>
            {
                // This also filters out the bubbled moves from a handle drag, because during that
                // drag the handle holds capture.
                if (e.LeftButton != MouseButtonState.Pressed || Mouse.Captured == adjustColor)
                    return;
                Point ep = e.GetPosition(this);
                // A negative X is the sentinel left by cancelOperation. If the button is already
                // down without an anchor, the current point becomes the anchor and drawing waits
                // for the next move.
                if (maskStart.X < 0)
                {
                    maskStart = ep;
                    this.CaptureMouse();
                    return;
                }
                double pa, pb;
                StreamGeometry wedge = new StreamGeometry();
                using (StreamGeometryContext c = wedge.Open())
                {
                    c.BeginFigure(new Point(this.Width / 2, this.Height / 2), true, true);
                    //按斜率确定开始的象限与位置
                    double sx = maskStart.X - this.Width / 2;
                    double sy = maskStart.Y - this.Height / 2;
                    // Moving sy slightly off zero keeps the sx / sy slope below finite for a press
                    // on the horizontal centre line.
                    if (sy == 0)
                        sy = 0.001;
                    // edgeX and edgeY are the signed half-extents toward the press. yt is where the ray
                    // from the centre meets the vertical edge at x = edgeX, and xt is where it meets
                    // the horizontal edge at y = edgeY.
                    double edgeX = Math.Sign(sx) * this.Width / 2, edgeY = Math.Sign(sy) * this.Height / 2;
                    double yt = edgeX / (sx / sy), xt = edgeY * (sx / sy);
                    //按距离画遮罩区域
                    if (yt * yt < xt * xt)
                    {
                        c.LineTo(new Point(edgeX * 100 + this.Width / 2, yt * 100 + this.Height / 2), false, false);
                        // The angle of the edge point is rescaled from -π..π to 0..1. For example,
                        // straight right gives Atan2 = 0, which lands at 0.5.
                        pa = Tool.GetRangeValue(-Math.PI, Math.PI, Math.Atan2(yt, edgeX), 0, 1);
                    }
                    else
                    {
                        c.LineTo(new Point(xt * 100 + this.Width / 2, edgeY * 100 + this.Height / 2), false, false);
                        pa = Tool.GetRangeValue(-Math.PI, Math.PI, Math.Atan2(edgeY, xt), 0, 1);
                    }
                    //按斜率确定结束的象限与位置
                    double sx1 = ep.X - this.Width / 2;
                    double sy1 = ep.Y - this.Height / 2;
                    if (sy1 == 0)
                        sy1 = 0.001;
                    double edgeX1 = Math.Sign(sx1) * this.Width / 2, edgeY1 = Math.Sign(sy1) * this.Height / 2;
                    double yt1 = edgeX1 / (sx1 / sy1), xt1 = edgeY1 * (sx1 / sy1);
                    //按距离画遮罩区域
                    if (yt1 * yt1 < xt1 * xt1)
                    {
                        c.LineTo(new Point(edgeX1 * 100 + this.Width / 2, yt1 * 100 + this.Height / 2), false, false);
                        pb = Tool.GetRangeValue(-Math.PI, Math.PI, Math.Atan2(yt1, edgeX1), 0, 1);
                    }
                    else
                    {
                        c.LineTo(new Point(xt1 * 100 + this.Width / 2, edgeY1 * 100 + this.Height / 2), false, false);
                        pb = Tool.GetRangeValue(-Math.PI, Math.PI, Math.Atan2(edgeY1, xt1), 0, 1);
                    }
                }
                // The mask covers the wheel's clip area minus the wedge, so only the selected
                // sector stays undimmed.
                CombinedGeometry g = new CombinedGeometry();
                g.GeometryCombineMode = GeometryCombineMode.Exclude;
                g.Geometry1 = this.HueImage.Clip;
                g.Geometry2 = wedge;
                mask.Clip = g;
                // The shift by 0.25 plus the wrap below moves zero to straight down. For example,
                // straight down gives Atan2 = π/2, which is 0.75 on the 0..1 scale; adding 0.25
                // reaches 1, which wraps to 0. Straight up gives 0.25, which becomes 0.5.
                pa += 0.25;
                pb += 0.25;
                pa = pa < 1 ? pa : pa - 1;
                pb = pb < 1 ? pb : pb - 1;
                double min = Math.Min(pa, pb);
                double max = Math.Max(pa, pb);
                MainWindow main = Application.Current.MainWindow as MainWindow;
                // The drawn triangle always spans less than half a turn. Type 2 therefore means
                // the sector lies inside min..max, and type 3 means it crosses the 0/1 seam and
                // covers the rest of the circle.
                if (max - min < 0.5)
                {
                    main.zoomView.MaskType = 2;
                    main.zoomView.MaskStart = min;
                    main.zoomView.MaskEnd = max;
                }
                else
                {
                    main.zoomView.MaskType = 3;
                    main.zoomView.MaskStart = min;
                    main.zoomView.MaskEnd = max;
                }
                main.zoomView.UpdateZoomView(false);
                // Only the first move of a drag makes the mask visible. That move sets the clip to
                // the whole wheel area and fades the brush to alpha 176 over 50 ms.
                if (!mask.IsVisible)
                {
                    mask.Visibility = Visibility.Visible;
                    mask.Clip = this.HueImage.Clip;
                    ColorAnimation ani = new ColorAnimation();
                    ani.To = Color.FromArgb(176, 50, 50, 50);
                    ani.Duration = TimeSpan.FromMilliseconds(50);
                    ani.Freeze();
                    maskBrush.BeginAnimation(SolidColorBrush.ColorProperty, ani);
                }
            };
            #endregion

            #region 重绘
            this.SizeChanged += (s, e) =>
            {
                // A NaN or non-positive size would give an empty or invalid bitmap, so the handler
                // skips the rebuild entirely.
                if (double.IsNaN(this.Width) || this.Width <= 0 || double.IsNaN(this.Height) || this.Height <= 0)
                    return;

                xLineShadow.X2 = xLineLight.X2 = this.Width;
                // Converting the half size to physical pixels and back puts the crosshair on a
                // device pixel boundary.
                double ah = Tool.GetLogicSize(Tool.GetPhysicsSize(this.Height / 2));
                Canvas.SetTop(xLineShadow, ah);
                Canvas.SetTop(xLineLight, ah + Macro.Pixel1);
                yLineShadow.Y2 = yLineLight.Y2 = this.Height;
                double aw = Tool.GetLogicSize(Tool.GetPhysicsSize(this.Width / 2));
                Canvas.SetLeft(yLineShadow, aw);
                Canvas.SetLeft(yLineLight, aw + Macro.Pixel1);
                //色环图像
                Srgb[] srgbAry =
                {
					new Ipt(0.5, 0.000000000000000, -0.657158300180457).ToXyz65().ToSrgb(),
					new Ipt(0.5, 0.364338900259277, -0.364338900259277).ToXyz65().ToSrgb(),
					new Ipt(0.5, 0.592302600214594, 0.000000000000000).ToXyz65().ToSrgb(),
					new Ipt(0.5, 0.451637700261787, 0.451637700261787).ToXyz65().ToSrgb(),
					new Ipt(0.5, 0.000000000000000, 0.388752900259979).ToXyz65().ToSrgb(),
					new Ipt(0.5, -0.273606400256668, 0.273606400256668).ToXyz65().ToSrgb(),
					new Ipt(0.5, -0.200263800254559, 0).ToXyz65().ToSrgb(),
					new Ipt(0.5, -0.170504000253703, -0.170504000253703).ToXyz65().ToSrgb(),
					new Ipt(0.5, 0.000000000000000, -0.657158300180457).ToXyz65().ToSrgb(),
				};
                // The wheel is square at the smaller side. Its pixel count is taken in physical
                // pixels, and the DPI passed to BitmapSource.Create is set so the image draws at
                // the logical size.
                double hueSize = Math.Min(this.Width, this.Height);
                int imgSize = Tool.GetPhysicsSize(hueSize);
                byte[] buf = new byte[imgSize * imgSize * 4];
                // This is the pixel-centre midpoint. For example, with imgSize 200, hiw is 99.5,
                // so columns 99 and 100 sit symmetrically about the centre.
                double hiw = imgSize / 2.0 - 0.5;
                ParallelHelper.For(0, imgSize, y =>
                {
                    for (int x = 0; x < imgSize; x++)
                    {
                        // The pixel's angle is rescaled to 0..8 across the nine colour stops. The
                        // last stop repeats the first, so the colours meet seamlessly where the
                        // angle wraps.
                        double hueIndex = Tool.GetRangeValue(-Math.PI, Math.PI, Math.Atan2(y - hiw, x - hiw), 0, 8);
                        // At an angle of exactly π, hueIndex reaches 8. Clamping hueIndexInt to 7 keeps the
                        // index hueIndexInt + 1 within the nine entries.
                        int hueIndexInt = Math.Min(7, (int)hueIndex);
                        // Each channel is blended between stop hueIndexInt and the next stop by
                        // the fractional part of hueIndex.
                        Srgb srgb = new Srgb(Tool.GetRangeValue(hueIndexInt, hueIndexInt + 1, hueIndex, srgbAry[hueIndexInt].RC, srgbAry[hueIndexInt + 1].RC),
											Tool.GetRangeValue(hueIndexInt, hueIndexInt + 1, hueIndex, srgbAry[hueIndexInt].GC, srgbAry[hueIndexInt + 1].GC),
											Tool.GetRangeValue(hueIndexInt, hueIndexInt + 1, hueIndex, srgbAry[hueIndexInt].BC, srgbAry[hueIndexInt + 1].BC));
                        // Bytes are written in B, G, R, A order to match PixelFormats.Bgra32, with
                        // a fixed alpha of 160. Each parallel row writes only its own slice of
                        // buf.
                        buf[(y * imgSize + x) * 4] = srgb.B8;
                        buf[(y * imgSize + x) * 4 + 1] = srgb.G8;
                        buf[(y * imgSize + x) * 4 + 2] = srgb.R8;
                        buf[(y * imgSize + x) * 4 + 3] = 160;
                    }
                });
                this.HueImage.Source = BitmapSource.Create(imgSize, imgSize, Tool.DpiRatio * 96, Tool.DpiRatio * 96, PixelFormats.Bgra32, null, buf, imgSize * 4);
                this.HueImage.Source.Freeze();
                this.HueImage.Clip = new RectangleGeometry(new Rect(0, 0, 0.1, 0.1), 0, 0);
                hueImagePanel.Width = this.Width;
                hueImagePanel.Height = this.Height;
                mask.Width = this.Width;
                mask.Height = this.Height;
            };
            #endregion
        }
        public ExactImage HueImage { get; set; }
        /// <summary>
        /// The slider values map back to panel coordinates: -100..100 blue–yellow runs left to
        /// right, and 100..-100 green–magenta runs top to bottom. Half the handle's size is
        /// subtracted to centre it, so blueYellow 0 on a 200-wide panel puts its left edge at 94.
        /// </summary>
        public void SetAdjustPoint(double blueYellow, double greenMagenta)
        {
            double xCoord = Tool.GetRangeValue(-100, 100, blueYellow, 0, this.Width);
            double yCoord = Tool.GetRangeValue(100, -100, greenMagenta, 0, this.Height);
            Canvas.SetLeft(adjustColor, xCoord - adjustColor.Width / 2);
            Canvas.SetTop(adjustColor, yCoord - adjustColor.Height / 2);
        }
        private Ellipse adjustColor;
        /// <summary>
        /// (-1,-1) means no drag anchor. It is set on press and on the first move without an
        /// anchor, and reset by cancelOperation.
        /// </summary>
        private Point maskStart = new Point(-1, -1);
    }
}

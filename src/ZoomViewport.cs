/*
 * A WPF element that shows a zoomable, pannable render of a photo through a Direct3D surface, plus
 * histogram overlays fed from the same render. Mouse input (wheel, drag-to-zoom, click) sets the
 * target on-screen size and margin and starts animations toward it, then rewrites UpdateRect to
 * the source region that will be visible and calls UpdateZoomView. A background update thread
 * waits on UpdateEvent, renders that region into Core.DllProxy.Surface and, on the UI thread,
 * swaps it into the D3DImage and applies the size and margin. It then signals a second,
 * low-priority thread that reads histogram data and builds clip geometries for the histogram
 * panels. The threads and the UI share UpdateRect, the view fields and the animation counters, and
 * Dispose ends both loops.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Globalization;
using System.IO;

namespace Zalvovex
{
    /// <summary>
    /// The element can draw only after OnVisualParentChanged has run, because that method creates
    /// the D3DImage, the overlay shapes and the worker threads. Its parent must be a Panel laid out
    /// as a Grid, since every overlay is added to that panel with Grid positions.
    /// </summary>
    public sealed class ZoomViewport : FrameworkElement, IDisposable
    {
        /// <summary>
        /// Screen-space anchor of a drag-to-zoom selection. It is reset to (-1, -1) when the drag
        /// ends or is cancelled.
        /// </summary>
        Point startPoint = new Point(-1, -1);
        /// <summary>
        /// Length shared by every pan and zoom animation and by the motion of the selection
        /// rectangles. Only their fade-out uses a longer span.
        /// </summary>
        Duration animationTime = new Duration(TimeSpan.FromSeconds(0.2));
        const double HueR = 0.7;
        /// <summary>
        /// halfHeight caps how far a hue bin pushes the ring away from the base radius midV, both
        /// as fractions of half the hue image size. A bin at full height spans radii 0.30 to 1.00
        /// of half the size. An empty bin collapses to the circle at 0.65.
        /// </summary>
        const double halfHeight = 0.35;
        const double midV = 0.65;
        /// <summary>
        /// The pixel inspector is a PixelGridNumber by PixelGridNumber grid of cells, centred on
        /// the pixel under the mouse.
        /// </summary>
        const int PixelGridNumber = 3;
        /// <summary>
        /// Serves as the side of each inspector cell in logical units and also as the factor that
        /// turns the 0..1 channel values in ShowPixel into the 0..100 figures shown.
        /// </summary>
        const double PixelGridSize = 100.0;

        /// <summary>
        /// Both arrays hold 256 bins. They are filled by Core.DllProxy.GetHis on the histogram
        /// thread and read only by that thread.
        /// </summary>
        int[] lumHistogramLevel = new int[256];
        int[] hueHistogramLevel = new int[256];
        /// <summary>
        /// The source region to render. XP and YP are source pixel coordinates, and Width and
        /// Height are rendered pixels. Scale is source pixels per rendered pixel, so the source
        /// span is Width * Scale, as the showSource bounds in the update thread show.
        /// </summary>
        Core.TargetSize UpdateRect;

        /// <summary>
        /// The displayed image. Its back buffer is pointed at Core.DllProxy.Surface after each
        /// render, and OnRender stretches it over the element's Width and Height.
        /// </summary>
        System.Windows.Interop.D3DImage img;
        /// <summary>
        /// True while UpdateRect equals the whole-image fit region. The update thread passes it to
        /// GetEffect, and the left click uses it to choose between zooming to 1:1 and going back to
        /// fit.
        /// </summary>
        bool isFit;
        Rectangle zoomWhiteRect, zoomBlackRect;
        public Core.Photo ViewPhoto { get; set; }
        public Rectangle ShadowRect { get; set; }
        Thread updateThread;

        public bool IsPick { get; set; }

        /// <summary>
        /// Set by UpdateZoomView and Dispose to wake the update thread. The thread resets it as it
        /// starts each pass, so later Set calls during a render queue exactly one more pass.
        /// </summary>
        public ManualResetEvent UpdateEvent { get; set; }

        public BoxSlider TempSlider { get; set; }

        /// <summary>
        /// Wakes the histogram thread. The update thread sets it after a render, OnMouseMove sets
        /// it during a selection drag, and Dispose sets it to end the loop.
        /// </summary>
        ManualResetEvent histogramEvent;
        volatile bool disposed;
        /// <summary>
        /// Written by UpdateZoomView and read by the update thread. When true, a render that is
        /// already stale, because a newer request is pending, is dropped instead of shown.
        /// </summary>
        bool changeSize;
        /// <summary>
        /// Inclusive source pixel bounds of the image that is currently on screen. They are set
        /// only when a render is presented, and the mouse handlers use them to turn view positions
        /// into source coordinates.
        /// </summary>
        int showSourceLeft, showSourceRight, showSourceTop, showSourceBottom;
        public int UpdateRectWidth { get { return UpdateRect.Width; } }
        public int UpdateRectHeight { get { return UpdateRect.Height; } }

        /// <summary>
        /// Left and top margin, in logical units, to apply when the next render is shown. They are
        /// set by the mouse handlers and ViewFit, and snapshotted by the update thread.
        /// </summary>
        public double UpdateViewLeft { get; set; }
        public double UpdateViewTop { get; set; }
        /// <summary>
        /// Display magnification of rendered pixels. The on-screen size is the logical size of
        /// UpdateRect times this value, and the wheel handler caps it at 8.
        /// </summary>
        public double UpdateViewScale { get; set; }

        /// <summary>
        /// The whole-image region and its centred position that ViewFit computes for the current
        /// layout slot. Zooming out and going back to fit restore these values.
        /// </summary>
        Core.TargetSize fitRect;
        double fitViewLeft, fitViewTop;
        /// <summary>
        /// Smallest on-screen size the wheel may shrink the view to: the fit size, but no more than
        /// 256 logical units per side.
        /// </summary>
        double minViewWidth, minViewHeight;

        /// <summary>
        /// Target margin and size of the running view animation. AnimationCompleted commits them as
        /// local values, and the zoom handlers compute the next UpdateRect from them.
        /// </summary>
        double animationToLeft, animationToTop, animationToWidth, animationToHeight;

        /// <summary>
        /// Number of view animations still running. The update thread spins while it is above zero
        /// so that a new render does not replace the image mid-animation.
        /// </summary>
        int animationCount;

        /// <summary>
        /// Number of selection-rectangle animations still running. A drag zoom starts ten: margin,
        /// width, height, opacity and stroke for each of the two rectangles.
        /// </summary>
        int zoomRectAnimationCount;

        /// <summary>
        /// Pending fit action for the next render. A positive value is a divisor: after the
        /// whole-image render, the view animates to Width / value. A negative value means animate
        /// to the centred fit once the render lands. Zero means nothing is pending.
        /// </summary>
        int animationPrepareFit;

        SineEase animationEase;

        double zoomWhiteToLeft, zoomWhiteToTop, zoomBlackToLeft, zoomBlackToTop;

        double zoomToWidth, zoomToHeight;

        public HueHistogramPanel HueHistogram { get; set; }
        public BarHistogramPanel LumBarHistogram { get; set; }
        public BarHistogramPanel HueBarHistogram { get; set; }
        public double LumHistogramPanelWidth { get; set; }
        public double HueHistogramPanelWidth { get; set; }
        /// <summary>
        /// Histogram region as fractions of the view: x and y offsets plus width and height.
        /// UpdateZoomView resets it to the whole image (0, 0, 1, 1), and a selection drag narrows
        /// it to the rectangle.
        /// </summary>
        double hisXscale, hisYscale, hisWscale, hisHscale;

        /// <summary>
        /// MaskStart, MaskEnd and MaskType are only forwarded to GetEffect on each render.
        /// </summary>
        public double MaskStart { get; set; }
        public double MaskEnd { get; set; }
        public int MaskType { get; set; }
        public int ViewTab { get; set; }

        /// <summary>
        /// Builds all runtime state when the element is put into a parent. On the first attach it
        /// also starts the two worker threads. It then creates the D3DImage, the easing function,
        /// the two selection rectangles, the drop-shadow rectangle, the pixel inspector grid and
        /// the preview label, and adds each one to the parent Panel so that they share the
        /// element's grid cell and alignment.
        /// </summary>
        protected override void OnVisualParentChanged(DependencyObject oldParent)
        {
            base.OnVisualParentChanged(oldParent);
            // Continues only on an attach from no parent to a parent. A detach, or a move with an
            // old parent, is ignored.
            if (Parent == null || oldParent != null)
            {
                return;
            }

            // On a re-attach the overlays still sit in the previous parent panel. They are removed
            // here before new ones are created below.
            if (zoomBlackRect != null)
            {
                (zoomBlackRect.Parent as Panel).Children.Remove(zoomBlackRect);
                (zoomWhiteRect.Parent as Panel).Children.Remove(zoomWhiteRect);
                (ShadowRect.Parent as Panel).Children.Remove(ShadowRect);
                (pixelPanel.Parent as Panel).Children.Remove(pixelPanel);
                (previewTextPanel.Parent as Panel).Children.Remove(previewTextPanel);
            }

            // The events and the two threads are made on the first attach only; a later attach
            // reuses them.
            if (updateThread == null)
            {
                UpdateEvent = new ManualResetEvent(false);
                updateThread = new Thread(() =>
                {
                    // The loop continues until Dispose sets disposed and signals the event. The
                    // event is reset before the work starts, so a request made during the render
                    // is not lost.
                    while (UpdateEvent.WaitOne() && !disposed)
                    {
                        UpdateEvent.Reset();
                        // The memory lock is taken only if it is free. A render proceeds without
                        // it, and only the out-of-memory handler below decides whether to wait for
                        // it.
                        bool updateMemoryLock = System.Threading.Monitor.TryEnter(Core.Tool.MemoryLocker);
                        try
                        {
                            // ViewPhoto is read once, so the whole pass works on one photo even if
                            // the property is reassigned during it.
                            Core.Photo tViewPhoto = ViewPhoto;
                            Core.Preset preset;
                            // On the first render of a photo, its info is filled and the sliders
                            // that are still disabled are enabled and set from the preset. A
                            // slider that is already enabled keeps its value. The AutoPoint
                            // markers are refreshed in both cases.
                            if (!tViewPhoto.Info.IsFill)
                            {
                                tViewPhoto.FillInfo(false, null);
                                preset = tViewPhoto.CreatePreset();
                                this.Dispatcher.Invoke((Action)(() =>
                                {
                                    MainWindow w = (Application.Current.MainWindow as MainWindow);
                                    if (!w.ExposureSlider.IsEnabled)
                                    {
                                        w.ExposureSlider.IsEnabled = true;
                                        w.ExposureSlider.SetValue(preset.Exposure);
                                    }

                                    if (!w.BlackSlider.IsEnabled)
                                    {
                                        w.BlackSlider.IsEnabled = true;
                                        w.BlackSlider.SetValue((double)preset.Black);
                                    }

                                    if (!w.BrightnessSlider.IsEnabled)
                                    {
                                        w.BrightnessSlider.IsEnabled = true;
                                        w.BrightnessSlider.SetValue((double)preset.Brightness);
                                    }

                                    // With a known shot temperature the slider is absolute, from
                                    // 2000 to 12000 with that temperature as default, and the
                                    // preset value is added to it. Without one the slider is a
                                    // relative offset from -5000 to 5000 around 0.
                                    if (!w.TempSlider.IsEnabled)
                                    {
                                        w.TempSlider.IsEnabled = true;
                                        if (tViewPhoto.Info.ColorTemperature != null)
                                        {
                                            w.TempSlider.Minimum = 2000;
                                            w.TempSlider.Maximum = 12000;
                                            w.TempSlider.Default = tViewPhoto.Info.ColorTemperature.Value;
                                            w.TempSlider.SetValue(tViewPhoto.Info.ColorTemperature.Value + preset.ColorTemp);
                                        }
                                        else
                                        {
                                            w.TempSlider.Minimum = -5000;
                                            w.TempSlider.Maximum = 5000;
                                            w.TempSlider.Default = 0;
                                            w.TempSlider.SetValue((double)preset.ColorTemp);
                                        }
                                    }
                                    w.ExposureSlider.AutoPoint = tViewPhoto.Info.AutoExposure;
                                    w.BlackSlider.AutoPoint = tViewPhoto.Info.AutoBlack;
                                    w.BrightnessSlider.AutoPoint = tViewPhoto.Info.AutoBrightness;
                                    w.TempSlider.AutoPoint = tViewPhoto.Info.AutoTemperature;
                                }));
                            }
                            else
                            {
                                preset = tViewPhoto.CreatePreset();
                            }

                            // The region and the view placement are snapshotted before rendering.
                            // The UI thread may change them during the render, and the image must
                            // be shown with the values it was rendered for.
                            Core.TargetSize tUpdateRect = UpdateRect;
                            double tUpdateViewLeft = UpdateViewLeft;
                            double tUpdateViewTop = UpdateViewTop;
                            double tUpdateViewScale = UpdateViewScale;
                            // Renders the snapshotted region into Core.DllProxy.Surface, which the
                            // D3DImage is pointed at below.
                            tViewPhoto.GetEffect(Core.PhotoObjectType.Surface, preset, isFit, tUpdateRect, preset.Rotate, MaskType, MaskStart, MaskEnd,
                                Core.ColorSpace.UnknownRgb, true);
                            // A size-change render is dropped when another request is already
                            // pending, because that request will render again. A WaitOne(0) only
                            // peeks and does not reset the event.
                            if (!changeSize || !UpdateEvent.WaitOne(0))
                            {
                                // Waits until both view and selection animations finish, so the
                                // new image and its size and margin replace the animated element
                                // in one step.
                                while (zoomRectAnimationCount > 0 || animationCount > 0)
                                {
                                    Thread.Yield();
                                    Thread.Sleep(1);
                                }
                                // Checked again because a new request may have arrived during the
                                // wait.
                                if (!changeSize || !UpdateEvent.WaitOne(0))
                                {
                                    this.Dispatcher.Invoke((Action)(() =>
                                    {
                                        MainWindow mainWindow = (Application.Current.MainWindow as MainWindow);
                                        // Nothing is presented while the transform panel is
                                        // visible.
                                        if (!mainWindow.TransformPanel.IsVisible)
                                        {
                                            // The D3DImage must be locked while its back buffer is
                                            // set and marked dirty. The whole area is dirtied
                                            // because each pass replaces the full surface.
                                            img.Lock();
                                            try
                                            {
                                                img.SetBackBuffer(D3DResourceType.IDirect3DSurface9, Core.DllProxy.Surface.Ptr);
                                                if (!Core.DllProxy.Surface.IsInvalid) img.AddDirtyRect(new Int32Rect(0, 0, img.PixelWidth, img.PixelHeight));
                                            }
                                            finally
                                            {
                                                img.Unlock();
                                            }
                                            SetSizeAndMargin(tUpdateViewLeft, tUpdateViewTop,
                                                Core.Tool.GetLogicSize(tUpdateRect.Width) * tUpdateViewScale,
                                                Core.Tool.GetLogicSize(tUpdateRect.Height) * tUpdateViewScale);

                                            // Inclusive source bounds of what is now on screen.
                                            // Example: XP 100, Width 800, Scale 2.5 gives
                                            // showSourceRight = 100 + 2000 - 1 = 2099.
                                            showSourceLeft = tUpdateRect.XP;
                                            showSourceTop = tUpdateRect.YP;
                                            showSourceRight = showSourceLeft + (int)(tUpdateRect.Width * tUpdateRect.Scale) - 1;
                                            showSourceBottom = showSourceTop + (int)(tUpdateRect.Height * tUpdateRect.Scale) - 1;

                                            CropViewport cropView = mainWindow.cropView;
                                            TargetViewport targetView = mainWindow.targetView;
                                            ExactImage thumbnailView = mainWindow.thumbnailView;
                                            Border viewTagPanel = mainWindow.viewTagPanel;
                                            // Presenting a render makes this element the visible
                                            // view and hides the crop, target and thumbnail views
                                            // and the preview tag.
                                            cropView.Visibility = targetView.Visibility = thumbnailView.Visibility = viewTagPanel.Visibility = Visibility.Collapsed;
                                            this.Visibility = Visibility.Visible;

                                            mainWindow.CommonButton.IsEnabled = mainWindow.TransformButton.IsEnabled = mainWindow.DetailButton.IsEnabled = mainWindow.SplitButton.IsEnabled =
                                                mainWindow.CommonPanel.IsEnabled = mainWindow.TransformPanel.IsEnabled = mainWindow.DetailPanel.IsEnabled = mainWindow.SplitPanel.IsEnabled = true;

                                            // Finishes a fit that a gesture started. A positive
                                            // value runs OnMouseWheel(null) to shrink by that
                                            // divisor. A negative value animates to the centred
                                            // fit size and calls ViewFit, which resets the fields
                                            // and queues one more fit render.
                                            if (animationPrepareFit > 0)
                                            {
                                                OnMouseWheel(null);
                                            }
                                            else if (animationPrepareFit < 0)
                                            {
                                                animationPrepareFit = 0;
                                                animationToWidth = Core.Tool.GetLogicSize(fitRect.Width);
                                                animationToHeight = Core.Tool.GetLogicSize(fitRect.Height);
                                                animationToLeft = fitViewLeft;
                                                animationToTop = fitViewTop;
                                                BeginViewAnimation();
                                                ViewFit();
                                            }
                                        }
                                    }));
                                }
                            }

                            // After a render the histogram thread is woken, but not when another
                            // render is already pending, since that render will wake it again.
                            if (HueHistogram != null || LumBarHistogram != null || HueBarHistogram != null)
                            {
                                if (!UpdateEvent.WaitOne(0))
                                {
                                    this.histogramEvent.Set();
                                }
                            }
                        }
                        catch (OutOfMemoryException)
                        {
                            // If the lock was not held, the handler waits for it, clears the image
                            // cache and collects, leaving the next request to retry. If the lock
                            // was already held while memory ran out, the user is told instead. The
                            // finally block below releases the lock whenever it was taken.
                            if (updateMemoryLock == false)
                            {
                                if (updateMemoryLock == false)
                                {
                                    System.Threading.Monitor.Enter(Core.Tool.MemoryLocker);
                                    updateMemoryLock = true;
                                }
                                Core.Photo.ClearCacheImage();
                                GC.Collect();
                            }
                            else
                            {
                                Core.Tool.ShowMessage(Core.Tool.GetStr("MemoryError"));
                            }
                        }
                        catch (Exception ex)
                        {
                            Core.Tool.WriteEvent("ZoomViewport update error.", ex);
                        }
                        finally
                        {
                            if (updateMemoryLock)
                            {
                                System.Threading.Monitor.Exit(Core.Tool.MemoryLocker);
                            }
                        }
                    }
                    // The thread owns UpdateEvent and disposes it once the loop ends after
                    // Dispose.
                    UpdateEvent.Dispose();
                });
                // Background threads do not keep the process alive once the window closes.
                updateThread.IsBackground = true;
                updateThread.Start();

                histogramEvent = new ManualResetEvent(false);
                new Thread(() =>
                {
                    // Same wake, reset and work pattern as the update thread. Dispose sets the
                    // event once more so that the loop exits.
                    while (histogramEvent.WaitOne() && !disposed)
                    {
                        histogramEvent.Reset();
                        try
                        {
                            // Fills both 256-bin arrays for the region given by the four hisscale
                            // fractions, taken from the last rendered surface.
                            Core.DllProxy.GetHis(lumHistogramLevel, hueHistogramLevel, hisXscale, hisYscale, hisWscale, hisHscale);
                            int level = 0;
                            foreach (int i in lumHistogramLevel)
                            {
                                level += i;
                            }
                            // A sum of zero means there was no data, so the pass is skipped. It
                            // also keeps the divisions by level below away from zero.
                            if (level == 0)
                            {
                                continue;
                            }

                            if (LumBarHistogram != null)
                            {
                                double actualWidth = 1, actualHeight = 1;
                                // Panel sizes are read synchronously on the UI thread. The point
                                // lists are computed here, and only the geometry is built back on
                                // the UI thread.
                                LumBarHistogram.Dispatcher.Invoke((Action)(() =>
                                {
                                    actualWidth = LumBarHistogram.ActualWidth;
                                    actualHeight = LumBarHistogram.PanelType == 1 ? LumBarHistogram.ActualHeight - Macro.Pixel2 : LumBarHistogram.ActualHeight;
                                }));
                                // The bins are reduced to one sample per physical pixel of panel
                                // width, then smoothed.
                                double[] his = Core.Tool.ReduceArray(lumHistogramLevel, Core.Tool.GetPhysicsSize(actualWidth));
                                // hisScale is four times the mean count per sample, and a sample
                                // at that count reaches the top. Example: level 1,000,000 over 200
                                // samples gives 20,000, so a sample of 20,000 maps to Y = 0.
                                double hisScale = level * 4.0 / his.Length;
                                double heightScale = actualHeight / hisScale;
                                his = Core.Tool.SmoothDimFix(his, 1);
                                Point[] lumPoint = new Point[his.Length];
                                for (int i = 0; i < lumPoint.Length; i++)
                                {
                                    lumPoint[i].X = (double)i / (double)lumPoint.Length * actualWidth;
                                    // Y grows downward from the panel bottom and is clamped at 0,
                                    // so tall samples are cut at the top edge.
                                    lumPoint[i].Y = Math.Max(0, actualHeight - his[i] * heightScale);
                                }

                                // Built asynchronously on the UI thread. The figure closes along
                                // the bottom edge, and the result is frozen and used as a clip, so
                                // LumRectangle shows only under the curve.
                                LumBarHistogram.Dispatcher.BeginInvoke((Action)(() =>
                                {
                                    StreamGeometry sg = new StreamGeometry();
                                    using (StreamGeometryContext sgc = sg.Open())
                                    {
                                        sgc.BeginFigure(new Point(0, LumBarHistogram.ActualHeight), true, true);
                                        sgc.PolyLineTo(lumPoint, true, false);
                                        sgc.LineTo(new Point(LumBarHistogram.ActualWidth, LumBarHistogram.ActualHeight), true, false);
                                        // For panel type 1 the path returns along the bottom and
                                        // cuts notches one pixel wide and Pixel3 tall at 75, 50
                                        // and 25 percent of the width, leaving marks at those
                                        // points. The height read earlier was reduced by Pixel2
                                        // for this type.
                                        if (LumBarHistogram.PanelType == 1)
                                        {
                                            sgc.LineTo(new Point(LumBarHistogram.ActualWidth * 0.75, LumBarHistogram.ActualHeight), true, true);
                                            sgc.LineTo(new Point(LumBarHistogram.ActualWidth * 0.75, LumBarHistogram.ActualHeight - Macro.Pixel3), true, true);
                                            sgc.LineTo(new Point(LumBarHistogram.ActualWidth * 0.75 - Macro.Pixel1, LumBarHistogram.ActualHeight - Macro.Pixel3), true, true);
                                            sgc.LineTo(new Point(LumBarHistogram.ActualWidth * 0.75 - Macro.Pixel1, LumBarHistogram.ActualHeight), true, true);
                                            sgc.LineTo(new Point(LumBarHistogram.ActualWidth * 0.5, LumBarHistogram.ActualHeight), true, true);
                                            sgc.LineTo(new Point(LumBarHistogram.ActualWidth * 0.5, LumBarHistogram.ActualHeight - Macro.Pixel3), true, true);
                                            sgc.LineTo(new Point(LumBarHistogram.ActualWidth * 0.5 - Macro.Pixel1, LumBarHistogram.ActualHeight - Macro.Pixel3), true, true);
                                            sgc.LineTo(new Point(LumBarHistogram.ActualWidth * 0.5 - Macro.Pixel1, LumBarHistogram.ActualHeight), true, true);
                                            sgc.LineTo(new Point(LumBarHistogram.ActualWidth * 0.25, LumBarHistogram.ActualHeight), true, true);
                                            sgc.LineTo(new Point(LumBarHistogram.ActualWidth * 0.25, LumBarHistogram.ActualHeight - Macro.Pixel3), true, true);
                                            sgc.LineTo(new Point(LumBarHistogram.ActualWidth * 0.25 - Macro.Pixel1, LumBarHistogram.ActualHeight - Macro.Pixel3), true, true);
                                            sgc.LineTo(new Point(LumBarHistogram.ActualWidth * 0.25 - Macro.Pixel1, LumBarHistogram.ActualHeight), true, true);
                                        }
                                    }
                                    sg.Freeze();
                                    // The clip is replaced whole on every pass. Nothing keeps a
                                    // reference to the old geometry.
                                    LumBarHistogram.LumRectangle.Clip = sg;
                                }));
                            }

                            if (HueHistogram != null)
                            {
                                double actualSize = 1;
                                HueHistogram.Dispatcher.Invoke((Action)(() =>
                                {
                                    actualSize = HueHistogram.ActualWidth;
                                }));
                                double[] his = Core.Tool.ReduceArray(hueHistogramLevel, Core.Tool.GetPhysicsSize(actualSize));
                                // Same per-sample normalisation as the luminance curve, but with
                                // the factor from Core.Tool.GetSaftInt(7). heightScale yields a
                                // 0..1 fraction instead of pixels.
                                double hisScale = level * (double)Core.Tool.GetSaftInt(7) / his.Length;
                                double heightScale = 1 / hisScale;
                                his = Core.Tool.SmoothDimFix(his, 1);
                                Point[] huePoint = new Point[his.Length];
                                for (int i = 0; i < huePoint.Length; i++)
                                {
                                    // Samples are read in reverse, so the angle runs opposite to
                                    // the bin order.
                                    int realIndex = his.Length - i - 1;
                                    huePoint[i].X = (double)i / (double)huePoint.Length;
                                    // Each sample becomes a ring half-thickness from 0 to
                                    // halfHeight. Counts above hisScale are capped at 1 before
                                    // scaling.
                                    huePoint[i].Y = Math.Min(1, his[realIndex] * heightScale) * halfHeight;
                                }

                                HueHistogram.Dispatcher.BeginInvoke((Action)(() =>
                                {
                                    double centerX = HueHistogram.HueImage.Width / 2;
                                    double centerY = HueHistogram.HueImage.Height / 2;
                                    double halfSize = Math.Min(HueHistogram.HueImage.Width, HueHistogram.HueImage.Height) / 2;
                                    // One sample per angle step around the full circle. Sine for X
                                    // and cosine for Y put sample 0 straight below the centre,
                                    // because Y grows downward.
                                    double oneRadians = Math.PI * 2 / huePoint.Length;
                                    StreamGeometry sg = new StreamGeometry();
                                    using (StreamGeometryContext sgc = sg.Open())
                                    {
                                        for (int i = 0; i < huePoint.Length; i++)
                                        {
                                            // Outer edge of the ring: the base radius midV plus
                                            // the sample height, as a fraction of half the smaller
                                            // image side.
                                            double vh = halfSize * (midV + huePoint[i].Y);
                                            double thisX = Math.Sin(i * oneRadians) * vh;
                                            double thisY = Math.Cos(i * oneRadians) * vh;
                                            if (i == 0)
                                            {
                                                sgc.BeginFigure(new Point(thisX + centerX, thisY + centerY), true, true);
                                            }
                                            else
                                            {
                                                sgc.LineTo(new Point(thisX + centerX, thisY + centerY), true, true);
                                            }
                                        }
                                    }
                                    sg.Freeze();

                                    StreamGeometry sg2 = new StreamGeometry();
                                    using (StreamGeometryContext sgc = sg2.Open())
                                    {
                                        for (int i = 0; i < huePoint.Length; i++)
                                        {
                                            // Inner edge: the base radius minus the same height,
                                            // so the band grows equally in and out from the base
                                            // circle.
                                            double vh = halfSize * (midV - huePoint[i].Y);
                                            double thisX = Math.Sin(i * oneRadians) * vh;
                                            double thisY = Math.Cos(i * oneRadians) * vh;
                                            if (i == 0)
                                            {
                                                sgc.BeginFigure(new Point(thisX + centerX, thisY + centerY), true, true);
                                            }
                                            else
                                            {
                                                sgc.LineTo(new Point(thisX + centerX, thisY + centerY), true, true);
                                            }
                                        }
                                    }
                                    sg2.Freeze();

                                    // Excluding the inner polygon from the outer one leaves only
                                    // the band, which is then used as the HueImage clip.
                                    CombinedGeometry c = new CombinedGeometry();
                                    c.GeometryCombineMode = GeometryCombineMode.Exclude;
                                    c.Geometry1 = sg;
                                    c.Geometry2 = sg2;
                                    c.Freeze();

                                    HueHistogram.HueImage.Clip = c;
                                }));
                            }

                            if (HueBarHistogram != null)
                            {
                                double actualWidth = 1, actualHeight = 1;
                                HueBarHistogram.Dispatcher.Invoke((Action)(() =>
                                {
                                    actualWidth = HueBarHistogram.ActualWidth;
                                    actualHeight = HueBarHistogram.ActualHeight;
                                }));
                                double[] his = Core.Tool.ReduceArray(hueHistogramLevel, Core.Tool.GetPhysicsSize(actualWidth));
                                double hisScale = level * 4.0 / his.Length;
                                double heightScale = 1 / hisScale;
                                his = Core.Tool.SmoothDimFix(his, 1);
                                Point[] barHuePoint = new Point[his.Length];
                                // The bar starts at a sample offset set by
                                // Core.Tool.GetSaftFloat(12) and walks backwards with wrap-around,
                                // so the hue bar is rotated and reversed relative to the bin
                                // order.
                                int j = (int)Math.Round((double)(his.Length * Core.Tool.GetSaftFloat(12)));
                                for (int i = 0; i < barHuePoint.Length; i++)
                                {
                                    barHuePoint[i].X = (double)i / (double)barHuePoint.Length * actualWidth;
                                    // The fraction is clamped at 0 so that tall samples stop at
                                    // the top edge. It is then scaled to the panel height.
                                    barHuePoint[i].Y = Math.Max(0, 1 - his[j] * heightScale) * actualHeight;
                                    // After index 0 the walk wraps to the last sample, so every
                                    // sample is used once.
                                    j = j > 0 ? j - 1 : his.Length - 1;
                                }

                                HueBarHistogram.Dispatcher.BeginInvoke((Action)(() =>
                                {
                                    HueBarClipGeometry = new StreamGeometry();
                                    using (StreamGeometryContext sgc = HueBarClipGeometry.Open())
                                    {
                                        sgc.BeginFigure(new Point(0, HueBarHistogram.ActualHeight), true, true);
                                        sgc.PolyLineTo(barHuePoint, true, false);
                                        sgc.LineTo(new Point(HueBarHistogram.ActualWidth, HueBarHistogram.ActualHeight), true, false);
                                    }
                                    HueBarClipGeometry.Freeze();

                                    HueBarHistogram.HueImage.Clip = HueBarClipGeometry;
                                }));
                            }
                        }
                        catch (Exception ex)
                        {
                            Core.Tool.WriteEvent("Historgram update error.", ex);
                        }
                    }
                    histogramEvent.Dispose();
                })
                {
                    // Lowest priority keeps histogram work from competing with rendering and the
                    // UI.
                    IsBackground = true,
                    Priority=ThreadPriority.Lowest
                }.Start();
            }

            // Top-left alignment makes Margin an absolute offset inside the grid cell. Every
            // overlay copies this alignment so the margins line up.
            VerticalAlignment = VerticalAlignment.Top;
            HorizontalAlignment = HorizontalAlignment.Left;

            img = new System.Windows.Interop.D3DImage();

            animationEase = new SineEase();
            animationEase.EasingMode = EasingMode.EaseInOut;
            animationEase.Freeze();

            // The selection rectangle is two strokes: a dark one offset by one pixel under a light
            // one, so that it shows on any image. Neither takes hit tests, so the mouse stays with
            // this element.
            zoomBlackRect = new Rectangle();
            zoomBlackRect.Stroke = Brushes.Black;
            zoomBlackRect.Opacity = 0.25;
            zoomBlackRect.StrokeThickness = Macro.Pixel1;
            zoomBlackRect.IsHitTestVisible = false;
            zoomBlackRect.Visibility = Visibility.Collapsed;
            (Parent as Panel).Children.Add(zoomBlackRect);
            Grid.SetColumn(zoomBlackRect, 0);
            Grid.SetColumnSpan(zoomBlackRect, 2);
            Grid.SetRow(zoomBlackRect, 0);
            Grid.SetRowSpan(zoomBlackRect, 1);
            zoomBlackRect.VerticalAlignment = VerticalAlignment;
            zoomBlackRect.HorizontalAlignment = HorizontalAlignment;

            // The light rectangle is the reference. Its margin and size are the selection used by
            // the zoom and histogram code.
            zoomWhiteRect = new Rectangle();
            zoomWhiteRect.Stroke = Brushes.White;
            zoomWhiteRect.Opacity = 0.75;
            zoomWhiteRect.StrokeThickness = Macro.Pixel1;
            zoomWhiteRect.IsHitTestVisible = false;
            zoomWhiteRect.Visibility = Visibility.Collapsed;
            (Parent as Panel).Children.Add(zoomWhiteRect);
            Grid.SetColumn(zoomWhiteRect, 0);
            Grid.SetColumnSpan(zoomWhiteRect, 2);
            Grid.SetRow(zoomWhiteRect, 0);
            Grid.SetRowSpan(zoomWhiteRect, 1);
            zoomWhiteRect.VerticalAlignment = VerticalAlignment;
            zoomWhiteRect.HorizontalAlignment = HorizontalAlignment;

            // Drop shadow drawn behind the image. SetSizeAndMargin keeps it one unit inside the
            // image bounds and clips it at the slot edges.
            ShadowRect = new Rectangle();
            ShadowRect.Fill = new SolidColorBrush(Color.FromRgb(28, 28, 28));
            ShadowRect.Fill.Freeze();
            DropShadowEffect shadow = new DropShadowEffect();
            shadow.BlurRadius = 15;
            shadow.ShadowDepth = 5;
            shadow.Opacity = 1;
            shadow.Color = Colors.Black;
            shadow.Freeze();
            ShadowRect.Effect = shadow;
            ShadowRect.Visibility = Visibility;
            (Parent as Panel).Children.Insert((Parent as Panel).Children.IndexOf(this), ShadowRect);
            Grid.SetColumn(ShadowRect, 0);
            Grid.SetColumnSpan(ShadowRect, 2);
            Grid.SetRow(ShadowRect, 0);
            Grid.SetRowSpan(ShadowRect, 1);
            ShadowRect.VerticalAlignment = VerticalAlignment;
            ShadowRect.HorizontalAlignment = HorizontalAlignment;
            // The shadow follows the element's visibility, but uses Hidden rather than Collapsed.
            IsVisibleChanged += (s, e) =>
            {
                ShadowRect.Visibility = IsVisible ? Visibility.Visible : Visibility.Hidden;
            };

            // Pixel inspector grid, sized for PixelGridNumber cells of PixelGridSize each. It
            // stays hidden until the right button turns it on.
            pixelPanel = new Canvas();
            pixelPanel.UseLayoutRounding = true;
            pixelPanel.IsHitTestVisible = false;
            pixelPanel.Visibility = Visibility.Hidden;
            pixelPanel.Width = pixelPanel.Height = PixelGridNumber * PixelGridSize;
            (Parent as Panel).Children.Add(pixelPanel);
            Grid.SetColumn(pixelPanel, 0);
            Grid.SetColumnSpan(pixelPanel, 2);
            Grid.SetRow(pixelPanel, 0);
            Grid.SetRowSpan(pixelPanel, 1);
            pixelPanel.VerticalAlignment = VerticalAlignment;
            pixelPanel.HorizontalAlignment = HorizontalAlignment;
            // Shadow effects are added only when pixel shader 3.0 is supported. Without it the
            // inspector and its text have no shadows.
            if (RenderCapability.IsPixelShaderVersionSupported(3, 0))
            {
                DropShadowEffect shadow2 = new DropShadowEffect();
                shadow2.Color = Color.FromRgb(128, 128, 128);
                shadow2.BlurRadius = 6.0;
                shadow2.ShadowDepth = 3.0;
                shadow2.Freeze();
                pixelPanel.Effect = shadow2;
            }
            pixelText = new TextBlock[PixelGridNumber, PixelGridNumber];
            pixelBorder = new Border[PixelGridNumber, PixelGridNumber];
            DropShadowEffect innerShadow = null;
            if (RenderCapability.IsPixelShaderVersionSupported(3, 0))
            {
                innerShadow = new DropShadowEffect();
                innerShadow.BlurRadius = Macro.Pixel2;
                innerShadow.ShadowDepth = Macro.Pixel1;
                innerShadow.Freeze();
            }
            // Only the four outer corners of the grid are rounded, so together the cells form one
            // rounded block.
            for (int r = 0; r < PixelGridNumber; r++)
            {
                for (int c = 0; c < PixelGridNumber; c++)
                {
                    Border pixelRect = new Border();
                    pixelBorder[r, c] = pixelRect;
                    if (r == 0 && c == 0)
                    {
                        pixelRect.CornerRadius = new CornerRadius(12, 0, 0, 0);
                    }
                    else if (r == 0 && c == PixelGridNumber - 1)
                    {
                        pixelRect.CornerRadius = new CornerRadius(0, 12, 0, 0);
                    }
                    else if (r == PixelGridNumber - 1 && c == 0)
                    {
                        pixelRect.CornerRadius = new CornerRadius(0, 0, 0, 12);
                    }
                    else if (r == PixelGridNumber - 1 && c == PixelGridNumber - 1)
                    {
                        pixelRect.CornerRadius = new CornerRadius(0, 0, 12, 0);
                    }
                    // Each cell draws only its left and top border, plus a right or bottom border
                    // on the last column or row, so shared edges are not drawn twice.
                    double right = c == PixelGridNumber - 1 ? Macro.Pixel1 : 0;
                    double bottom = r == PixelGridNumber - 1 ? Macro.Pixel1 : 0;
                    pixelRect.BorderThickness = new Thickness(Macro.Pixel1, Macro.Pixel1, right, bottom);
                    pixelRect.BorderBrush = System.Windows.Media.Brushes.Gray;
                    pixelRect.BorderBrush.Freeze();
                    pixelRect.Width = pixelRect.Height = PixelGridSize;
                    Canvas.SetLeft(pixelRect, c * PixelGridSize);
                    Canvas.SetTop(pixelRect, r * PixelGridSize);
                    pixelPanel.Children.Add(pixelRect);

                    FontFamily fontfamily = new FontFamily("Consolas, Lucida Console, Courier New");
                    TextBlock pixelTextR = new TextBlock();
                    pixelTextR.FontFamily = fontfamily;
                    pixelTextR.Foreground = System.Windows.Media.Brushes.White;
                    pixelTextR.FontSize = 11;
                    pixelTextR.VerticalAlignment = VerticalAlignment.Center;
                    pixelTextR.HorizontalAlignment = HorizontalAlignment.Left;
                    // The left margin equals the font size, which indents the text by one
                    // character height.
                    pixelTextR.Margin = new Thickness(pixelTextR.FontSize,0,0,0);
                    pixelTextR.Effect = innerShadow;
                    pixelText[r, c] = pixelTextR;
                    pixelRect.Child = pixelTextR;
                }
            }

            // Preview label that holds PreviewText. It is collapsed at creation.
            previewTextPanel = new Border();
            Grid.SetRow(previewTextPanel, 0);
            Grid.SetColumn(previewTextPanel, 0);
            previewTextPanel.CornerRadius = new CornerRadius(5);
            previewTextPanel.Opacity = 0.75;
            previewTextPanel.Background = Brushes.White;
            previewTextPanel.Padding = new Thickness(8, 6, 8, 6);
            previewTextPanel.Visibility = Visibility.Collapsed;
            previewTextPanel.VerticalAlignment = VerticalAlignment.Top;
            previewTextPanel.HorizontalAlignment = HorizontalAlignment.Left;
            PreviewText = new TextBlock();
            PreviewText.FontSize = 18.0;
            PreviewText.VerticalAlignment = VerticalAlignment.Center;
            PreviewText.HorizontalAlignment = HorizontalAlignment.Center;
            previewTextPanel.Child = PreviewText;
            (Parent as Panel).Children.Add(previewTextPanel);
            Grid.SetColumn(previewTextPanel, 0);
            Grid.SetColumnSpan(previewTextPanel, 2);
            Grid.SetRow(previewTextPanel, 0);
            Grid.SetRowSpan(previewTextPanel, 1);
        }

        public TextBlock PreviewText { get; set; }

        /// <summary>
        /// Draws only when a positive Width has been set. Until then the element has no image size.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            if (dc == null)
            {
                return;
            }
            if (Width <= 0)
            {
                return;
            }

            dc.DrawImage(img, new Rect(0, 0, Width, Height));
        }

        /// <summary>
        /// Queues a render of the current UpdateRect. A size change runs the render below normal
        /// priority and lets a newer request replace it. Each call also resets the histogram region
        /// to the whole image.
        /// </summary>
        public void UpdateZoomView(bool isChangeSize)
        {
            if (isChangeSize)
            {
                updateThread.Priority = ThreadPriority.BelowNormal;
            }
            else
            {
                updateThread.Priority = ThreadPriority.Normal;
            }
            changeSize = isChangeSize;
            // The histogram region returns to the whole image (x 0, y 0, width 1, height 1) for
            // every new render.
            hisXscale = hisYscale = 0;
            hisWscale = hisHscale = 1;
            UpdateEvent.Set();
        }

        /// <summary>
        /// Computes the whole-image fit for the current layout slot and makes it the pending
        /// render. If a cached JPEG of the photo exists and the photo is not in the object pool,
        /// the JPEG is rendered and shown at once with a preview tag, and then the full render is
        /// queued.
        /// </summary>
        public void ViewFit()
        {
            Rect viewSlot = LayoutInformation.GetLayoutSlot(this);
            // Leaves 120 logical units of space in each direction, 60 per side when centred. Each
            // side is at least 10 physical pixels.
            int fitNewWidth = Math.Max(10, Core.Tool.GetPhysicsSize(viewSlot.Width - 120));
            int fitNewHeight = Math.Max(10, Core.Tool.GetPhysicsSize(viewSlot.Height - 120));
            fitRect = new Core.TargetSize(ViewPhoto, fitNewWidth, fitNewHeight, true, false);
            double fitActualWidth = Core.Tool.GetLogicSize(fitRect.Width);
            double fitActualHeight = Core.Tool.GetLogicSize(fitRect.Height);
            // Centres the fit image in the slot. Example: a slot 1200 wide and a fit 1000 wide
            // give a left of 100.
            fitViewLeft = (viewSlot.Width - fitActualWidth) / 2;
            fitViewTop = (viewSlot.Height - fitActualHeight) / 2;
            // Wheel zoom-out stops at this size: the fit size, or 256 if the fit is larger.
            minViewWidth = Math.Min(Core.Tool.GetLogicSize(fitRect.Width), 256);
            minViewHeight = Math.Min(Core.Tool.GetLogicSize(fitRect.Height), 256);
            UpdateRect = fitRect;
            UpdateRect.Scale = fitRect.Scale;
            UpdateViewScale = 1;
            UpdateViewLeft = fitViewLeft;
            UpdateViewTop = fitViewTop;
            isFit = true;

            // The cache path is built from a hex hash of the photo's directory name and a hex file
            // hash. The cache is used only if the file exists and the photo info has already been
            // filled.
            FileInfo fileInfo = new FileInfo(ViewPhoto.Info.FullName);
            string path = Macro.CachePath + string.Format(CultureInfo.InvariantCulture, @"{0:X}\", fileInfo.Directory.FullName.GetHashCode());
            string cachePath = path + string.Format(CultureInfo.InvariantCulture, "{0:X}.jpeg", ViewPhoto.Info.FileHashCode);
            // The cache preview is shown only when the photo is not already in Core.ObjectPool.
            if (Core.ObjectPool.Get(ViewPhoto.Info.FileHashCode) == null && File.Exists(cachePath) && ViewPhoto.Info.IsFill)
            {
                FileInfo cacheJpegFileInfo = new FileInfo(cachePath);
                Core.Photo cachePhoto = new Core.Photo(cacheJpegFileInfo);
                cachePhoto.ConfigInfo = ViewPhoto.ConfigInfo;
                cachePhoto.Info = ViewPhoto.Info.Clone();

                cachePhoto.SetCat(ViewPhoto.GetCat());

                using (FileStream fileCache = new FileStream(cachePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.RandomAccess))
                {
                    // DelayCreation reads only the header, which is enough for the frame's pixel
                    // size.
                    JpegBitmapDecoder cacheDecoder = new JpegBitmapDecoder(fileCache, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                    cachePhoto.Info.Width = cacheDecoder.Frames[0].PixelWidth;
                    cachePhoto.Info.Height = cacheDecoder.Frames[0].PixelHeight;
                }
                cachePhoto.Info.FullName = cacheJpegFileInfo.FullName;
                cachePhoto.Info.Length = cacheJpegFileInfo.Length;
                cachePhoto.Info.LastWriteTimeUtc = cacheJpegFileInfo.LastWriteTimeUtc;
                cachePhoto.Info.IsCache = true;
                // The cached image is rendered at the same fit pixel size, so it takes the place
                // of the real fit render until that render arrives.
                Core.TargetSize cacheTargetSize = new Core.TargetSize(cachePhoto, fitRect.Width, fitRect.Height, true, true);
                Core.Preset cachePreset = cachePhoto.CreatePreset();
                cachePhoto.GetEffect(Core.PhotoObjectType.Surface, cachePreset, true, cacheTargetSize, cachePreset.Rotate, 0, 0, 0, Core.ColorSpace.UnknownRgb, true);
                img.Lock();
                try
                {
                    img.SetBackBuffer(D3DResourceType.IDirect3DSurface9, Core.DllProxy.Surface.Ptr);
                    if (!Core.DllProxy.Surface.IsInvalid) img.AddDirtyRect(new Int32Rect(0, 0, img.PixelWidth, img.PixelHeight));
                }
                finally
                {
                    img.Unlock();
                }
                SetSizeAndMargin(UpdateViewLeft, UpdateViewTop, Core.Tool.GetLogicSize(img.PixelWidth), Core.Tool.GetLogicSize(img.PixelHeight));
                MainWindow realMainWindow = (Application.Current.MainWindow as MainWindow).mainWindow;
                realMainWindow.viewTagText.Text = Core.Tool.GetStr("PreviewTip");
                realMainWindow.viewTagPanel.HorizontalAlignment = HorizontalAlignment;
                realMainWindow.viewTagPanel.VerticalAlignment = VerticalAlignment;
                realMainWindow.viewTagPanel.UpdateLayout();
                // Places the tag so that its centre sits on the image's right edge, 15 units above
                // the image's bottom.
                realMainWindow.viewTagPanel.Margin = new Thickness(Margin.Left + Width - realMainWindow.viewTagPanel.ActualWidth / 2, Margin.Top + Height - realMainWindow.viewTagPanel.ActualHeight - 15, 0, 0);
                realMainWindow.cropView.Visibility = realMainWindow.targetView.Visibility = realMainWindow.thumbnailView.Visibility = Visibility.Collapsed;
                Visibility = realMainWindow.viewTagPanel.Visibility = Visibility.Visible;
            }
            // Queues the full render of the fit region. Its result replaces the cached preview.
            UpdateZoomView(true);
        }

        /// <summary>
        /// In pick mode a press samples the colour temperature. Otherwise it starts a drag
        /// selection, but only while no view animation is running.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            if (IsPick)
            {
                Point p = e.GetPosition(this);
                PickColorTemperature(p);
                // Polls until the update thread is blocked or sleeping, so the inspector reads a
                // surface that is not being rewritten. The spin in the update thread also counts
                // as sleeping.
                while ((updateThread.ThreadState & System.Threading.ThreadState.WaitSleepJoin) == 0)
                {
                    Thread.Sleep(2);
                }
                if (showPixel)
                {
                    ShowPixel();
                }
            }
            else
            {
                // The start point is kept in screen coordinates, so the drag can be rebuilt
                // against the element's position at each move.
                if (!this.HasAnimatedProperties)
                {
                    startPoint = this.PointToScreen(e.GetPosition(this));
                    CaptureMouse();
                }
            }
        }

        /// <summary>
        /// A pick drag keeps resampling the temperature. A capture drag resizes the selection
        /// rectangles and narrows the histogram to them. The inspector, when shown, follows the
        /// mouse in both cases.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            if (IsPick && e.LeftButton == MouseButtonState.Pressed)
            {
                Point p = e.GetPosition(this);
                PickColorTemperature(p);
            }
            else if (Mouse.Captured == this)
            {
                Point nowPoint = e.GetPosition(this);
                // The moving corner is clamped to the image, so the selection never extends past
                // its edges.
                nowPoint.X = Math.Min(Math.Max(0, nowPoint.X), Width);
                nowPoint.Y = Math.Min(Math.Max(0, nowPoint.Y), Height);
                // The selection is rebuilt from the screen-space start point. The rectangles live
                // in the parent panel, so the element's Margin is added to place them.
                Rect r = new Rect(PointFromScreen(startPoint), nowPoint);
                zoomWhiteRect.Width = zoomBlackRect.Width = Math.Max(1, r.Width);
                zoomWhiteRect.Height = zoomBlackRect.Height = Math.Max(1, r.Height);
                zoomWhiteRect.Margin = new Thickness(r.Left + Margin.Left, r.Top + Margin.Top, 0, 0);
                // The dark rectangle sits one pixel down and right of the light one.
                zoomBlackRect.Margin = new Thickness(r.Left + Margin.Left + Macro.Pixel1, r.Top + Margin.Top + Macro.Pixel1, 0, 0);
                zoomWhiteRect.Visibility = zoomBlackRect.Visibility = Visibility.Visible;
                // Fractions of the view. Example: a view 800 wide with a selection starting at 200
                // and 200 wide gives an x of 0.25 and a width of 0.25.
                hisXscale = (zoomWhiteRect.Margin.Left - Margin.Left) / Width;
                hisYscale = (zoomWhiteRect.Margin.Top - Margin.Top) / Height;
                hisWscale = zoomWhiteRect.Width / Width;
                hisHscale = zoomWhiteRect.Height / Height;
                histogramEvent.Set();
            }
            if (showPixel)
            {
                while ((updateThread.ThreadState & System.Threading.ThreadState.WaitSleepJoin) == 0)
                {
                    Thread.Sleep(2);
                }
                ShowPixel();
            }
        }

        /// <summary>
        /// Ends a drag or handles a click. A large enough drag zooms into the selection. A click in
        /// fit view with a downscaled fit zooms to 1:1 under the mouse. A click in any other zoom
        /// starts the return to fit. Each path sets UpdateRect and queues a render.
        /// </summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (!IsPick)
            {
                // The selection zoom needs a visible selection with no view or rectangle animation
                // in progress.
                if (!this.HasAnimatedProperties && zoomWhiteRect.Visibility == Visibility.Visible && zoomRectAnimationCount <= 0)
                {
                    if (zoomWhiteRect.Width >= SystemParameters.MinimumHorizontalDragDistance ||
                        zoomWhiteRect.Height >= SystemParameters.MinimumVerticalDragDistance)
                    {
                        // With Shift, Control or Alt held, the drag is discarded and no zoom
                        // happens.
                        if ((Keyboard.Modifiers & ModifierKeys.Shift) > 0 || (Keyboard.Modifiers & ModifierKeys.Control) > 0 ||
                            (Keyboard.Modifiers & ModifierKeys.Alt) > 0)
                        {
                            Mouse.Capture(null);
                            startPoint = new Point(-1, -1);
                            zoomWhiteRect.Visibility = zoomBlackRect.Visibility = Visibility.Collapsed;
                            return;
                        }
                        Rect viewSlot = LayoutInformation.GetLayoutSlot(this);
                        // The selection size is converted into source pixels, using the view size
                        // and the source span currently shown. It is at least one pixel.
                        int sourceW = (int)Core.Tool.GetRangeValue(0, Width, zoomWhiteRect.Width, 0, showSourceRight - showSourceLeft + 1);
                        int sourceH = (int)Core.Tool.GetRangeValue(0, Height, zoomWhiteRect.Height, 0, showSourceBottom - showSourceTop + 1);
                        sourceW = Math.Max(1, sourceW);
                        sourceH = Math.Max(1, sourceH);

                        // scale is source pixels per physical slot pixel needed to fit the
                        // selection. Example: 200 source pixels across a 1000-pixel slot give 0.2,
                        // which leads to viewScale 5 and a render scale of 1.0.
                        double scale = Math.Max(sourceW / Core.Tool.GetPhysicsSizeDouble(viewSlot.Width), sourceH / Core.Tool.GetPhysicsSizeDouble(viewSlot.Height));
                        // viewScale is the integer magnification for display. It is at least 1
                        // when the selection is larger than the slot.
                        int viewScale = Math.Max(1, (int)(1 / scale));
                        double viewNewScale = scale * viewScale;
                        // If the magnification is an integer above 1 but the render scale would
                        // fall below 1, the render scale is clamped to 1. Example: scale 0.3 gives
                        // viewScale 3 and 0.9, which becomes 1, so the source renders 1:1 and is
                        // shown at 3x.
                        if (viewScale > 1 && viewNewScale < 1)
                        {
                            viewNewScale = 1;
                        }
                        int newPieceW = (int)(sourceW / viewNewScale);
                        int newPieceH = (int)(sourceH / viewNewScale);

                        // The new on-screen size is centred in the slot.
                        double realWidth = Core.Tool.GetLogicSize(newPieceW) * viewScale;
                        double realHeight = Core.Tool.GetLogicSize(newPieceH) * viewScale;
                        double newX = (viewSlot.Width - realWidth) / 2;
                        double newY = (viewSlot.Height - realHeight) / 2;
                        // Ratio of source pixels per view unit now to the same ratio after the
                        // zoom. It is the factor by which the element grows, so the selection
                        // fills the new size.
                        double contentScale = UpdateRect.Scale / UpdateViewScale / (viewNewScale / viewScale);
                        // Shifts the margin so that the selection's top-left lands at (newX, newY)
                        // after growth.
                        animationToLeft = newX - (zoomWhiteRect.Margin.Left - Margin.Left) * contentScale;
                        animationToTop = newY - (zoomWhiteRect.Margin.Top - Margin.Top) * contentScale;
                        animationToWidth = Width * contentScale;
                        animationToHeight = Height * contentScale;
                        BeginViewAnimation();

                        zoomWhiteToLeft = newX;
                        zoomWhiteToTop = newY;
                        zoomBlackToLeft = newX + (zoomBlackRect.Margin.Left - zoomWhiteRect.Margin.Left);
                        zoomBlackToTop = newY + (zoomBlackRect.Margin.Top - zoomWhiteRect.Margin.Top);
                        zoomToWidth = zoomWhiteRect.Width * contentScale;
                        zoomToHeight = zoomWhiteRect.Height * contentScale;
                        // The rectangles fly to the new position and size as the image grows, and
                        // fade out over a longer time.
                        ThicknessAnimation whiteLeftTopTa = new ThicknessAnimation(new Thickness(zoomWhiteToLeft, zoomWhiteToTop, 0, 0), animationTime);
                        ThicknessAnimation blackLeftTopTa = new ThicknessAnimation(new Thickness(zoomBlackToLeft, zoomBlackToTop, 0, 0), animationTime);
                        DoubleAnimation whiteWidthTa = new DoubleAnimation(zoomToWidth, animationTime);
                        DoubleAnimation whiteHeightTa = new DoubleAnimation(zoomToHeight, animationTime);
                        DoubleAnimation whiteThicknessTa = new DoubleAnimation(zoomWhiteRect.StrokeThickness * contentScale, animationTime);
                        DoubleAnimation opacityTa = new DoubleAnimation(0, new Duration(TimeSpan.FromSeconds(0.6)));

                        whiteHeightTa.EasingFunction = whiteWidthTa.EasingFunction = whiteLeftTopTa.EasingFunction = blackLeftTopTa.EasingFunction = animationEase;
                        whiteLeftTopTa.Completed += ZoomAnimationCompleted;
                        blackLeftTopTa.Completed += ZoomAnimationCompleted;
                        whiteWidthTa.Completed += ZoomAnimationCompleted;
                        whiteHeightTa.Completed += ZoomAnimationCompleted;
                        whiteThicknessTa.Completed += ZoomAnimationCompleted;
                        opacityTa.Completed += ZoomAnimationCompleted;
                        whiteLeftTopTa.Freeze();
                        blackLeftTopTa.Freeze();
                        whiteWidthTa.Freeze();
                        whiteHeightTa.Freeze();
                        whiteThicknessTa.Freeze();
                        opacityTa.Freeze();
                        // Must equal the ten BeginAnimation calls below, since
                        // ZoomAnimationCompleted clears them only when the count reaches zero.
                        zoomRectAnimationCount = 10;
                        zoomWhiteRect.BeginAnimation(MarginProperty, whiteLeftTopTa);
                        zoomWhiteRect.BeginAnimation(WidthProperty, whiteWidthTa);
                        zoomWhiteRect.BeginAnimation(HeightProperty, whiteHeightTa);
                        zoomBlackRect.BeginAnimation(MarginProperty, blackLeftTopTa);
                        zoomBlackRect.BeginAnimation(WidthProperty, whiteWidthTa);
                        zoomBlackRect.BeginAnimation(HeightProperty, whiteHeightTa);
                        zoomWhiteRect.BeginAnimation(OpacityProperty, opacityTa);
                        zoomBlackRect.BeginAnimation(OpacityProperty, opacityTa);
                        zoomWhiteRect.BeginAnimation(Shape.StrokeThicknessProperty, whiteThicknessTa);
                        zoomBlackRect.BeginAnimation(Shape.StrokeThicknessProperty, whiteThicknessTa);

                        // The new region is only the part of the animated target that lies inside
                        // the slot. Edges are clipped to the slot and converted into source
                        // coordinates through the current showSource bounds.
                        UpdateViewLeft = Math.Max(0, animationToLeft);
                        double actualRight = Math.Min(viewSlot.Width, animationToLeft + animationToWidth);
                        UpdateViewTop = Math.Max(0, animationToTop);
                        double actualBottom = Math.Min(viewSlot.Height, animationToTop + animationToHeight);
                        UpdateRect.XP = (int)Core.Tool.GetRangeValue(
                            animationToLeft, animationToLeft + animationToWidth,
                            UpdateViewLeft, showSourceLeft, showSourceRight);
                        int updateRectRight = (int)Core.Tool.GetRangeValue(
                            animationToLeft, animationToLeft + animationToWidth,
                            actualRight, showSourceLeft, showSourceRight);
                        UpdateRect.YP = (int)Core.Tool.GetRangeValue(
                            animationToTop, animationToTop + animationToHeight,
                            UpdateViewTop, showSourceTop, showSourceBottom);
                        int updateRectBottom = (int)Core.Tool.GetRangeValue(
                            animationToTop, animationToTop + animationToHeight,
                            actualBottom, showSourceTop, showSourceBottom);
                        UpdateViewScale = viewScale;
                        UpdateRect.Scale = viewNewScale;
                        // Rendered pixels are the source span divided by the render scale.
                        UpdateRect.Width = (int)((updateRectRight - UpdateRect.XP + 1) / UpdateRect.Scale);
                        UpdateRect.Height = (int)((updateRectBottom - UpdateRect.YP + 1) / UpdateRect.Scale);
                        isFit = false;
                        UpdateZoomView(true);
                        Mouse.Capture(null);
                        startPoint = new Point(-1, -1);
                        return;
                    }
                }

                // A plain click in fit view zooms to 1:1 only when the fit is downscaled, that is,
                // when its Scale is above 1.
                if (!this.HasAnimatedProperties && isFit)
                {
                    zoomWhiteRect.Visibility = zoomBlackRect.Visibility = Visibility.Collapsed;
                    if (UpdateRect.Scale > 1)
                    {
                        // At 1:1 the on-screen size equals the source span, and SetAnimation keeps
                        // the point under the mouse fixed.
                        animationToWidth = Core.Tool.GetLogicSize(UpdateRect.Width) * UpdateRect.Scale;
                        animationToHeight = Core.Tool.GetLogicSize(UpdateRect.Height) * UpdateRect.Scale;
                        SetAnimation();
                        BeginViewAnimation();

                        Rect viewSlot = LayoutInformation.GetLayoutSlot(this);

                        UpdateViewLeft = Math.Max(0, animationToLeft);
                        double actualRight = Math.Min(viewSlot.Width, animationToLeft + animationToWidth);
                        UpdateViewTop = Math.Max(0, animationToTop);
                        double actualBottom = Math.Min(viewSlot.Height, animationToTop + animationToHeight);
                        UpdateRect.XP = (int)Core.Tool.GetRangeValue(
                            animationToLeft, animationToLeft + animationToWidth,
                            UpdateViewLeft, showSourceLeft, showSourceRight);
                        int updateRectRight = (int)Core.Tool.GetRangeValue(
                            animationToLeft, animationToLeft + animationToWidth,
                            actualRight, showSourceLeft, showSourceRight);
                        UpdateRect.YP = (int)Core.Tool.GetRangeValue(
                            animationToTop, animationToTop + animationToHeight,
                            UpdateViewTop, showSourceTop, showSourceBottom);
                        int updateRectBottom = (int)Core.Tool.GetRangeValue(
                            animationToTop, animationToTop + animationToHeight,
                            actualBottom, showSourceTop, showSourceBottom);
                        // The visible part is rendered 1:1 and shown at 1x.
                        UpdateViewScale = 1;
                        UpdateRect.Scale = 1;
                        UpdateRect.Width = updateRectRight - UpdateRect.XP + 1;
                        UpdateRect.Height = updateRectBottom - UpdateRect.YP + 1;
                        isFit = false;
                        UpdateZoomView(true);
                    }
                }
                else if (!this.HasAnimatedProperties)
                {
                    // A plain click in any other zoom begins the return to fit. The whole image is
                    // first rendered at the current magnification, and only after it arrives does
                    // the view animate to the centred fit.
                    zoomWhiteRect.Visibility = zoomBlackRect.Visibility = Visibility.Collapsed;
                    // The magnification that shows the fit-scale render at the same on-screen size
                    // as now.
                    UpdateViewScale = fitRect.Scale / UpdateRect.Scale * UpdateViewScale;
                    double rateInFitRect_X = Core.Tool.GetRangeValue(fitRect.XP, fitRect.XP + fitRect.Width * fitRect.Scale,
                        showSourceLeft, 0, Core.Tool.GetLogicSize(fitRect.Width) * UpdateViewScale);
                    double rateInFitRect_Y = Core.Tool.GetRangeValue(fitRect.YP, fitRect.YP + fitRect.Height * fitRect.Scale,
                        showSourceTop, 0, Core.Tool.GetLogicSize(fitRect.Height) * UpdateViewScale);
                    // The margin is set so that the visible source top-left stays where it is once
                    // the larger render replaces the current one.
                    UpdateViewLeft = Margin.Left - rateInFitRect_X;
                    UpdateViewTop = Margin.Top - rateInFitRect_Y;
                    UpdateRect = fitRect;
                    UpdateRect.Scale = fitRect.Scale;
                    // A negative value tells the update thread to animate to the centred fit and
                    // call ViewFit after this render.
                    animationPrepareFit = -2;
                    isFit = true;
                    UpdateZoomView(true);
                }
            }
            Mouse.Capture(null);
            startPoint = new Point(-1, -1);
        }
        /// <summary>
        /// Wheel zoom. Each notch halves or doubles the on-screen size around the mouse. A null
        /// argument comes from the update thread and completes a pending zoom-out once the
        /// whole-image render is in place. Any path that animates ends by computing the visible
        /// source region and queuing a render for it.
        /// </summary>
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            double viewWidth = Core.Tool.GetLogicSize(UpdateRect.Width) * UpdateViewScale;
            double viewHeight = Core.Tool.GetLogicSize(UpdateRect.Height) * UpdateViewScale;
            Rect viewSlot = LayoutInformation.GetLayoutSlot(this);
            bool needAnimation = false;
            // Shrinks by the divisor accumulated in animationPrepareFit, then clears it.
            if (e == null)
            {
                SetAnimation(Width / animationPrepareFit, Height / animationPrepareFit);
                animationPrepareFit = 0;
                BeginViewAnimation();
                needAnimation = true;
            }
            else if (e.Delta < 0 && viewWidth > minViewWidth && viewHeight > minViewHeight)
            {
                // While a fit render is pending, each further notch doubles the divisor. Example:
                // three notches give 2, 4 and 8, so the view shrinks to one eighth when the render
                // lands.
                if (animationPrepareFit > 0)
                {
                    animationPrepareFit *= 2;
                }
                else if (this.HasAnimatedProperties && animationToWidth < Width)
                {
                    // During a running shrink, the target is halved again instead of starting from
                    // the current size.
                    SetAnimation(animationToWidth / 2, animationToHeight / 2);
                    BeginViewAnimation();
                    needAnimation = true;
                }
                else if (!this.HasAnimatedProperties &&
                    UpdateViewLeft > 0 && UpdateViewTop > 0 &&
                    UpdateViewLeft + viewWidth + 1 < viewSlot.Width &&
                    UpdateViewTop + viewHeight + 1 < viewSlot.Height)
                {
                    // When the image already fits inside the slot with space on every side, the
                    // whole image is on screen and can be shrunk without a new render.
                    SetAnimation(viewWidth / 2, viewHeight / 2);
                    BeginViewAnimation();
                    needAnimation = true;
                }
                else
                {
                    // Otherwise part of the image is off screen. The whole image is rendered at
                    // the same magnification and placed so that the source point under the mouse
                    // stays put. animationPrepareFit = 2 then halves it after the render.
                    UpdateViewScale = fitRect.Scale / UpdateRect.Scale * UpdateViewScale;
                    double rateInView = Core.Tool.GetRangeValue(0, Width, e.GetPosition(this).X,
                        UpdateRect.XP, UpdateRect.XP + UpdateRect.Width * UpdateRect.Scale);
                    double rateInView2 = Core.Tool.GetRangeValue(0, Height, e.GetPosition(this).Y,
                        UpdateRect.YP, UpdateRect.YP + UpdateRect.Height * UpdateRect.Scale);
                    double rateInFitRect = Core.Tool.GetRangeValue(fitRect.XP, fitRect.XP + fitRect.Width * fitRect.Scale,
                        rateInView, 0, Core.Tool.GetLogicSize(fitRect.Width) * UpdateViewScale);
                    double rateInFitRect2 = Core.Tool.GetRangeValue(fitRect.YP, fitRect.YP + fitRect.Height * fitRect.Scale,
                        rateInView2, 0, Core.Tool.GetLogicSize(fitRect.Height) * UpdateViewScale);
                    UpdateRect = fitRect;
                    UpdateRect.Scale = fitRect.Scale;
                    // The mouse's source position is mapped into the fit render at the current
                    // magnification and subtracted from the mouse position, which keeps that point
                    // fixed.
                    UpdateViewLeft = Margin.Left + e.GetPosition(this).X - rateInFitRect;
                    UpdateViewTop = Margin.Top + e.GetPosition(this).Y - rateInFitRect2;
                    animationPrepareFit = 2;
                    isFit = true;
                    UpdateZoomView(true);
                    return;
                }
            }
            else if (e.Delta > 0 && UpdateViewScale < 8)
            {
                // Zooming in while a fit shrink is pending halves the divisor. A divisor of 1
                // leaves the size as it is, and 0 stops the pending shrink.
                if (animationPrepareFit > 0)
                {
                    animationPrepareFit /= 2;
                }
                else
                {
                    if (!this.HasAnimatedProperties)
                    {
                        // The doubling starts from the current size, or from the running target
                        // when an animation is in progress, so quick notches build on each other.
                        animationToWidth = Width * 2;
                        animationToHeight = Height * 2;
                    }
                    else
                    {
                        animationToWidth *= 2;
                        animationToHeight *= 2;
                    }
                    // Keeps the point under the mouse fixed. Example: margin 50, mouse at 100 and
                    // a width going from 400 to 800 give a left of 50 + 100 - 200 = -50.
                    animationToLeft = Margin.Left + e.GetPosition(this).X - e.GetPosition(this).X * (animationToWidth / Width);
                    animationToTop = Margin.Top + e.GetPosition(this).Y - e.GetPosition(this).Y * (animationToHeight / Height);
                    BeginViewAnimation();
                    needAnimation = true;
                }
            }
            if (needAnimation)
            {
                // The visible part of the target is clipped to the slot and converted into rounded
                // source coordinates through the showSource bounds.
                UpdateViewLeft = Math.Max(0, animationToLeft);
                double actualRight = Math.Min(viewSlot.Width, animationToLeft + animationToWidth);
                UpdateViewTop = Math.Max(0, animationToTop);
                double actualBottom = Math.Min(viewSlot.Height, animationToTop + animationToHeight);
                double updateRectLeft = Math.Round(Core.Tool.GetRangeValue(
                    animationToLeft, animationToLeft + animationToWidth,
                    UpdateViewLeft, showSourceLeft, showSourceRight));
                double updateRectRight = Math.Round(Core.Tool.GetRangeValue(
                    animationToLeft, animationToLeft + animationToWidth,
                    actualRight, showSourceLeft, showSourceRight));
                double updateRectTop = Math.Round(Core.Tool.GetRangeValue(
                    animationToTop, animationToTop + animationToHeight,
                    UpdateViewTop, showSourceTop, showSourceBottom));
                double updateRectBottom = Math.Round(Core.Tool.GetRangeValue(
                    animationToTop, animationToTop + animationToHeight,
                    actualBottom, showSourceTop, showSourceBottom));
                UpdateRect.XP = (int)updateRectLeft;
                UpdateRect.YP = (int)updateRectTop;
                // Source pixels per physical pixel across the visible width.
                double updateScale = (updateRectRight - updateRectLeft + 1) / Core.Tool.GetPhysicsSize(actualRight - UpdateViewLeft);
                // The display magnification is the next whole number at or above 1 / updateScale,
                // capped at 8, and the render scale makes up the rest. Example: 0.3 gives
                // ceil(3.33) = 4 and a render scale of 1.2.
                UpdateViewScale = Math.Min(8, Math.Ceiling(1 / updateScale));
                UpdateRect.Scale = updateScale * UpdateViewScale;
                // Rendered pixels are the source span divided by the render scale.
                UpdateRect.Width = (int)((updateRectRight - updateRectLeft) / UpdateRect.Scale);
                UpdateRect.Height = (int)((updateRectBottom - updateRectTop) / UpdateRect.Scale);
                isFit = false;
                UpdateZoomView(true);
            }
        }

        /// <summary>
        /// Mirrors the inspector's visibility. Outside pick mode, turning it on also switches to
        /// the zoom-pixel cursor from resources.
        /// </summary>
        bool showPixel
        {
            get
            {
                return pixelPanel.Visibility == Visibility.Visible;
            }
            set
            {
                pixelPanel.Visibility = value ? Visibility.Visible : Visibility.Hidden;
                if (!IsPick)
                {
                    Cursor = value ? Cursor = (Resources["ZoomPixelCursorElement"] as FrameworkElement).Cursor : null;
                }
            }
        }

        /// <summary>
        /// Toggles the inspector and fills it at once for the current mouse position.
        /// </summary>
        protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
        {
            showPixel = !showPixel;
            ShowPixel();
        }

        /// <summary>
        /// The inspector is hidden whenever the mouse leaves the element.
        /// </summary>
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            if (showPixel)
            {
                showPixel = false;
            }
        }

        Border[,] pixelBorder;
        TextBlock[,] pixelText;
        Border previewTextPanel;
        Canvas pixelPanel;

        /// <summary>
        /// Fills the inspector for the pixel under the mouse and moves it 10 units to the right of
        /// and below the cursor. The input surface is read as four floats per pixel, and the first
        /// three are taken as IPT values and converted through XYZ D65 to linear sRGB.
        /// </summary>
        unsafe void ShowPixel()
        {
            Point ptMouse = Mouse.GetPosition(this);
            pixelPanel.Margin = new Thickness(ptMouse.X + 10 + Margin.Left, ptMouse.Y + 10 + Margin.Top, 0, 0);
            try
            {
                // Core.DllProxy.GetIptSurface is called to refresh IptBuffer and its size. A
                // failure is shown in a message box and the grid is still filled from the buffer.
                Core.DllProxy.GetIptSurface();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
            // Maps the mouse to the surface pixel under it. Together with pixelCheckSize, the grid
            // covers the pixels from xp - 1 to xp + 1, with that pixel in the centre cell.
            int xp = (int)Math.Floor(Core.DllProxy.IptSurfaceWidth * (ptMouse.X / Width));
            int yp = (int)Math.Floor(Core.DllProxy.IptSurfaceHeight * (ptMouse.Y / Height));

            // The buffer is read as four floats per pixel in row order, which matches baseIndex
            // below.
            float* floatBuffer = (float*)Core.DllProxy.IptBuffer;
            const int pixelCheckSize = 1;
            string pR = Core.Tool.GetStr("R");
            string pG = Core.Tool.GetStr("G");
            string pB = Core.Tool.GetStr("B");
            string pL = Core.Tool.GetStr("Lum");
            string pH = Core.Tool.GetStr("Hue");
            string pS = Core.Tool.GetStr("Sat");
            for (int r = 0; r < PixelGridNumber; r++)
            {
                for (int c = 0; c < PixelGridNumber; c++)
                {
                    int posX = xp - pixelCheckSize + c;
                    int posY = yp - pixelCheckSize + r;
                    if (posX >= 0 && posY >= 0 && posX < Core.DllProxy.IptSurfaceWidth && posY < Core.DllProxy.IptSurfaceHeight)
                    {
                        // Example: with a width of 1000, the pixel at (3, 2) starts at float (2 *
                        // 1000 + 3) * 4 = 8012.
                        int baseIndex = (posY * Core.DllProxy.IptSurfaceWidth + posX) * 4;
                        Core.Ipt ipt = new Core.Ipt(floatBuffer[baseIndex], floatBuffer[baseIndex + 1], floatBuffer[baseIndex + 2]);
                        Core.XyzD65 xyz65 = ipt.ToXyz65();
                        Core.LinearSrgb rgb = xyz65.ToLinearSrgb();
                        // The hue angle is converted to whole degrees and negatives are wrapped.
                        // Example: -30 becomes 330.
                        int hDegree = (int)(ipt.Hvalue * 180 / Math.PI);
                        if (hDegree < 0)
                        {
                            hDegree = 360 + hDegree;
                        }
                        // Shows R, G and B, a blank line, then lightness, hue and saturation.
                        // Channels and lightness are scaled by 100 with one decimal, and hue is in
                        // whole degrees.
                        pixelText[r, c].Text = string.Format(CultureInfo.InvariantCulture,
                            "  {6}{0,5:0.0}\n  {7}{1,5:0.0}\n  {8}{2,5:0.0}\n\n{9}{3,5:0.0}\n{10}{4,5}\n{11}{5,5:0.0}",
                            rgb.RC * PixelGridSize, rgb.GC * PixelGridSize, rgb.BC * PixelGridSize,
                            ipt.IC * PixelGridSize, hDegree, ipt.Svalue * PixelGridSize,
                            pR, pG, pB, pL, pH, pS);
                        pixelBorder[r, c].Background = new SolidColorBrush(rgb.ToSrgb().Color);
                    }
                    else
                    {
                        // Cells that fall outside the surface, for example at the image edges, are
                        // grey and have no text.
                        pixelBorder[r, c].Background = System.Windows.Media.Brushes.Gray;
                        pixelText[r, c].Text = null;
                    }
                }
            }
        }

        /// <summary>
        /// Sets a zoom target size that respects the minimum view size while keeping the aspect
        /// ratio, then centres the zoom on the mouse. Example: a target of 100 by 200 with a
        /// minimum width of 256 becomes 256 by 512.
        /// </summary>
        private void SetAnimation(double toWidth, double toHeight)
        {
            animationToWidth = toWidth;
            animationToHeight = toHeight;
            // If either side falls below its minimum, the smaller side is raised to its minimum
            // and the other side is scaled by the same factor.
            if (animationToWidth < minViewWidth || animationToHeight < minViewHeight)
            {
                if (animationToWidth < animationToHeight)
                {
                    animationToHeight = animationToHeight / animationToWidth * minViewWidth;
                    animationToWidth = minViewWidth;
                }
                else
                {
                    animationToWidth = animationToWidth / animationToHeight * minViewHeight;
                    animationToHeight = minViewHeight;
                }
            }
            SetAnimation();
        }

        /// <summary>
        /// Sets the target margin so that the point under the mouse stays fixed while the element
        /// moves to the target size.
        /// </summary>
        private void SetAnimation()
        {
            Point mousePosition = this.PointToScreen(Mouse.GetPosition(this));
            Point pZoom = (Parent as Visual).PointToScreen(new Point(0, 0));
            // The mouse position relative to the parent is converted into logical units, then made
            // relative to the element by subtracting its margin.
            Point p = new Point(Core.Tool.GetLogicSizeDouble(mousePosition.X - pZoom.X) - Margin.Left,
                                Core.Tool.GetLogicSizeDouble(mousePosition.Y - pZoom.Y) - Margin.Top);
            // A point p.X into the element moves to p.X * (newWidth / Width). The margin is
            // shifted by the difference, so the point stays on screen where it was.
            animationToLeft = Margin.Left + p.X - animationToWidth / Width * p.X;
            animationToTop = Margin.Top + p.Y - animationToHeight / Height * p.Y;
        }

        /// <summary>
        /// Animates the element, and the shadow when shaders allow it, to the animationTo target.
        /// Each animation counts up animationCount, which AnimationCompleted counts down.
        /// </summary>
        void BeginViewAnimation()
        {
            // Smooth filtering while rendered pixels are at most screen size, nearest-neighbour
            // once they are magnified. AnimationCompleted switches to nearest-neighbour after the
            // animation ends.
            BitmapScalingMode mode = (UpdateViewScale <= 1) ? BitmapScalingMode.Linear : BitmapScalingMode.NearestNeighbor;
            RenderOptions.SetBitmapScalingMode(this, mode);
            ThicknessAnimation marginAni = new ThicknessAnimation(new Thickness(animationToLeft, animationToTop, 0, 0), animationTime);
            DoubleAnimation widthAni = new DoubleAnimation(animationToWidth, animationTime);
            DoubleAnimation heightAni = new DoubleAnimation(animationToHeight, animationTime);
            marginAni.Completed += AnimationCompleted;
            widthAni.Completed += AnimationCompleted;
            heightAni.Completed += AnimationCompleted;
            heightAni.EasingFunction = widthAni.EasingFunction = marginAni.EasingFunction = animationEase;
            marginAni.Freeze();
            widthAni.Freeze();
            heightAni.Freeze();
            // Three animations per element. The update thread waits while this count is above
            // zero.
            animationCount += 3;
            // Compose continues from the current animated value, so a new notch during an
            // animation joins it without a jump.
            this.BeginAnimation(MarginProperty, marginAni, HandoffBehavior.Compose);
            this.BeginAnimation(WidthProperty, widthAni, HandoffBehavior.Compose);
            this.BeginAnimation(HeightProperty, heightAni, HandoffBehavior.Compose);
            if (RenderCapability.IsPixelShaderVersionSupported(3, 0))
            {
                animationCount += 3;
                ShadowRect.BeginAnimation(MarginProperty, marginAni, HandoffBehavior.Compose);
                ShadowRect.BeginAnimation(WidthProperty, widthAni, HandoffBehavior.Compose);
                ShadowRect.BeginAnimation(HeightProperty, heightAni, HandoffBehavior.Compose);
            }
            else
            {
                // Without pixel shader 3.0 the shadow is hidden while the view moves.
                // SetSizeAndMargin shows it again.
                ShadowRect.Visibility = Visibility.Collapsed;
            }
            // Reset pixel mode.
            if (showPixel)
            {
                showPixel = false;
            }
        }

        /// <summary>
        /// When the last view animation ends, it removes them all and writes the target as local
        /// values, so the element stays at its final margin and size.
        /// </summary>
        void AnimationCompleted(object sender, EventArgs e)
        {
            animationCount--;
            // Removing animations with a null timeline returns each property to its local value.
            // The SetSizeAndMargin call below then sets those values to the target.
            if (animationCount <= 0)
            {
                this.BeginAnimation(MarginProperty, null);
                this.BeginAnimation(WidthProperty, null);
                this.BeginAnimation(HeightProperty, null);
                if (RenderCapability.IsPixelShaderVersionSupported(3, 0))
                {
                    ShadowRect.BeginAnimation(MarginProperty, null);
                    ShadowRect.BeginAnimation(WidthProperty, null);
                    ShadowRect.BeginAnimation(HeightProperty, null);
                }
                if (RenderOptions.GetBitmapScalingMode(this) != BitmapScalingMode.NearestNeighbor)
                {
                    RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.NearestNeighbor);
                }
                SetSizeAndMargin(animationToLeft, animationToTop, animationToWidth, animationToHeight);
            }
        }

        /// <summary>
        /// When the last of the ten selection animations ends, they are removed, the stroke and
        /// opacity go back to their start values, and the rectangles are collapsed.
        /// </summary>
        void ZoomAnimationCompleted(object sender, EventArgs e)
        {
            zoomRectAnimationCount--;
            if (zoomRectAnimationCount <= 0)
            {
                zoomWhiteRect.BeginAnimation(MarginProperty, null);
                zoomWhiteRect.BeginAnimation(WidthProperty, null);
                zoomWhiteRect.BeginAnimation(HeightProperty, null);
                zoomWhiteRect.BeginAnimation(Shape.StrokeThicknessProperty, null);
                zoomBlackRect.BeginAnimation(MarginProperty, null);
                zoomBlackRect.BeginAnimation(WidthProperty, null);
                zoomBlackRect.BeginAnimation(HeightProperty, null);
                zoomBlackRect.BeginAnimation(Shape.StrokeThicknessProperty, null);
                zoomWhiteRect.BeginAnimation(OpacityProperty, null);
                zoomBlackRect.BeginAnimation(OpacityProperty, null);
                // Removing the animations returns the properties to their local values. These are
                // reset explicitly to the values the rectangles were created with.
                zoomWhiteRect.StrokeThickness = zoomBlackRect.StrokeThickness = Macro.Pixel1;
                zoomWhiteRect.Opacity = 0.75;
                zoomBlackRect.Opacity = 0.25;
                zoomWhiteRect.Visibility = zoomBlackRect.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Applies a margin and size to the element and its shadow. The shadow is clipped where the
        /// image reaches the right or bottom of the layout slot.
        /// </summary>
        public void SetSizeAndMargin(double left, double top, double width, double height)
        {
            Margin = new Thickness(left, top, 0, 0);
            Width = width;
            Height = height;
            // The shadow sits one unit inside each edge of the image and is never smaller than 1.
            ShadowRect.Width = Math.Max(1, width - 2);
            ShadowRect.Height = Math.Max(1, height - 2);
            ShadowRect.Margin = new Thickness(left + 1, top + 1, 0, 0);

            Rect viewSlot = LayoutInformation.GetLayoutSlot(this);
            // The clip applies once the image is within four physical pixels, times the view
            // magnification, of the slot's right or bottom edge.
            double pixel4 = UpdateViewScale * Core.Tool.GetLogicSize(4);
            bool isOutX = left + width >= viewSlot.Width - pixel4;
            bool isOutY = top + height >= viewSlot.Height - pixel4;
            if (isOutX || isOutY)
            {
                DropShadowEffect shadowEffect = ShadowRect.Effect as DropShadowEffect;
                // The clip starts at -(BlurRadius - ShadowDepth) on both axes. On a side that
                // reaches the edge, it ends one unit past the shadow. Otherwise it reaches the
                // full blur. Example: with blur 15 and depth 5 it starts at -10, and the width is
                // w + 11 when clipped or w + 25 otherwise.
                double newWidth = isOutX ? ShadowRect.Width + shadowEffect.BlurRadius - shadowEffect.ShadowDepth + 1 : ShadowRect.Width + shadowEffect.BlurRadius * 2 - shadowEffect.ShadowDepth;
                double newHeight = isOutY ? ShadowRect.Height + shadowEffect.BlurRadius - shadowEffect.ShadowDepth + 1 : ShadowRect.Height + shadowEffect.BlurRadius * 2 - shadowEffect.ShadowDepth;
                ShadowRect.Clip = new RectangleGeometry(new Rect(-shadowEffect.BlurRadius + shadowEffect.ShadowDepth, -shadowEffect.BlurRadius + shadowEffect.ShadowDepth, newWidth, newHeight));
                ShadowRect.Clip.Freeze();
            }
            else
            {
                ShadowRect.Clip = null;
            }

            // Without pixel shaders the shadow, hidden during animation, is shown again unless the
            // image fills the slot from the top-left corner to both far edges.
            if (!RenderCapability.IsPixelShaderVersionSupported(3, 0))
            {
                if (left > 0 || top > 0 || !isOutX || !isOutY)
                {
                    ShadowRect.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Estimates the colour temperature of a 7 by 7 area around the point and sets TempSlider
        /// to it. The area's mean colour is converted to XYZ with a matrix chosen by the photo's
        /// colour space, and a search then finds the temperature at which that colour has the
        /// lowest saturation.
        /// </summary>
        void PickColorTemperature(Point point)
        {
            Core.Preset preset = ViewPhoto.CreatePreset();
            Core.FloatImage lockedSource = (Core.FloatImage)ViewPhoto.GetEffect(Core.PhotoObjectType.FloatImage, preset, false, UpdateRect, preset.Rotate, 0, 0, 0, Core.ColorSpace.UnknownRgb, true);
            // The point is scaled from element size to image size. Example: x 200 on an element
            // 400 wide over a 3000-pixel image gives pixel 1500.
            int realX = (int)Math.Round(lockedSource.Width * (point.X / Width));
            int realY = (int)Math.Round(lockedSource.Height * (point.Y / Height));
            // The area extends three pixels to each side of the centre and is clamped to the
            // image.
            int rectWidth = 3, rectHeight = 3;
            int xl = Math.Max(0, Math.Min(lockedSource.Width - 1, realX - rectWidth));
            int xr = Math.Max(0, Math.Min(lockedSource.Width - 1, realX + rectWidth));
            int yt = Math.Max(0, Math.Min(lockedSource.Height - 1, realY - rectHeight));
            int yb = Math.Max(0, Math.Min(lockedSource.Height - 1, realY + rectHeight));
            Core.RawRgb meanRgb = lockedSource.GetRangePixel(xl, yt, xr, yb);
            double[] toXyz;
            // Each matrix is a 3 by 3 row-major transform from the photo's RGB to XYZ. Raw photos
            // use the camera matrix from the photo info. Grey images throw because they have no
            // chroma to balance.
            switch (ViewPhoto.Info.Profiles)
            {
                case Core.ColorSpace.Raw:
                    toXyz = Core.Tool.FloatMatrix2DoubleMatrix(ViewPhoto.Info.GetCamMul());
                    break;
                case Core.ColorSpace.AdobeRgb:
                    double[] adobeMatrix = new double[] {  0.57667,0.18556,0.18823,
                                                            0.29734,0.62736,0.07529,
                                                            0.02703,0.07069,0.99134  };
                    toXyz = adobeMatrix;
                    break;
                case Core.ColorSpace.ProRgb:
                    double[] prophotoMatrix = new double[] { 0.9556,  -0.0230, 0.0632,
                                                            -0.0283, 1.0099, 0.0210,
                                                            0.0123, -0.0205, 1.3299};
                    double[] prophotoD50 = new double[] { 0.7977,0.1352,0.0313,
                                                          0.288,0.7119,0.0001,
                                                          0,0,0.8249 };
                    toXyz = Core.Tool.Matrix33Mul33(prophotoMatrix, prophotoD50);
                    break;
                case Core.ColorSpace.Gray8:
                    // The exception is not caught here, so picking on a grey image fails in the
                    // calling mouse handler.
                    throw new System.FormatException("Don't UpdateColorTemperature with gray.");
                default:
                    toXyz = new double[]{0.4124,0.3576,0.1805,
                                         0.2126,0.7152,0.0722,
                                         0.0193,0.1192,0};
                    toXyz[8] = Core.Tool.GetSaftFloat(0);
                    break;
            }
            Core.Xyz sampleColor = new Core.Xyz(
                meanRgb.RC * toXyz[0] + meanRgb.GC * toXyz[1] + meanRgb.BC * toXyz[2],
                meanRgb.RC * toXyz[3] + meanRgb.GC * toXyz[4] + meanRgb.BC * toXyz[5],
                meanRgb.RC * toXyz[6] + meanRgb.GC * toXyz[7] + meanRgb.BC * toXyz[8]
                );
            // The absolute range matches the slider. The relative range is centred on 6503, so the
            // final offset falls between -5000 and 5000.
            double lowTemp, highTemp;
            if (ViewPhoto.Info.ColorTemperature != null)
            {
                lowTemp = 2000;
                highTemp = 12000;
            }
            else
            {
                lowTemp = 1503;
                highTemp = 11503;
            }
            double minSaturation = double.MaxValue, bestTemp = 0;
            // Coarse-to-fine search. Each round tests 8 points across the range, keeps the lowest
            // saturation found so far, and narrows the range to one step on each side of the best
            // point. Example: 2000 to 12000 gives a step of 1250, and a best of 5750 narrows the
            // range to 4500 to 7000.
            for (int iter = 0; iter < 10; iter++)
            {
                double delta = (highTemp - lowTemp) / 8;
                for (int i = 0; i < 8; i++)
                {
                    double saturation = Core.Tool.GetSaturationWithColorTemperature(lowTemp + i * delta, sampleColor);
                    if (minSaturation > saturation)
                    {
                        minSaturation = saturation;
                        bestTemp = lowTemp + i * delta;
                    }
                }
                // The new range is two steps wide, a quarter of the old one, so ten rounds shrink
                // the step by 4^9.
                lowTemp = bestTemp - delta;
                highTemp = bestTemp + delta;
            }

            if (ViewPhoto.Info.ColorTemperature != null)
            {
                // The result is clamped to the slider range, and the slider receives the value
                // with true as its second argument.
                TempSlider.SetValue(Math.Max(2000, Math.Min(12000, bestTemp)), true);
            }
            else
            {
                // As an offset from 6503, clamped to -5000 to 5000.
                TempSlider.SetValue(Math.Max(-5000, Math.Min(5000, bestTemp - 6503)), true);
            }
        }

        /// <summary>
        /// Asks both worker threads to end; each wakes, sees the flag and disposes its own event.
        /// </summary>
        public void Dispose()
        {
            // Repeated calls do nothing. The first call sets the flag before signalling, so each
            // thread sees it when it wakes.
            if (disposed) return;
            disposed = true;
            UpdateEvent.Set();
            histogramEvent.Set();
        }

        /// <summary>
        /// Clip geometry of the hue bar. It is rebuilt and frozen on the UI thread at each
        /// histogram pass.
        /// </summary>
        System.Windows.Media.StreamGeometry HueBarClipGeometry;

    }
}

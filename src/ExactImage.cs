/*
 * Draws an image at one physical pixel per source pixel times ViewScale, with nearest-neighbour
 * sampling, an optional drop shadow and an optional inset edge. Setting Source runs the change
 * callback. The callback reads the pixel size and passes it to UpdateSize, which turns it into
 * layout Width and Height using the DPI ratio stored by Init. TargetViewport adds a background
 * thread that runs each time UpdateEvent is set. The thread renders the original and corrected
 * views of a target photo side by side, with colour-chart markers and error scores, and hands the
 * bitmap back to the UI thread as Source.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using Zalvovex.Core;

namespace Zalvovex
{
    /// <summary>
    /// ExactImage
    /// </summary>
    public class ExactImage : FrameworkElement
    {
        public double ShadowSoftness { get; set; }
        public double ShadowDepth { get; set; }
        public double ShadowOpacity { get; set; }
        /// <summary>
        /// Runs on every Source change and recomputes the element size from the new image's pixel
        /// dimensions. A null source gives 0×0, which also stops OnRender from drawing.
        /// </summary>
        public static void SourcePropertyChangedCallback(DependencyObject de, DependencyPropertyChangedEventArgs es)
        {
            ExactImage ei = de as ExactImage;
            int pixW, pixH;
            if (es.NewValue != null)
            {
                if (es.NewValue is BitmapSource)
                {
                    pixW = (es.NewValue as BitmapSource).PixelWidth;
                    pixH = (es.NewValue as BitmapSource).PixelHeight;
                }
                else
                {
                    // Any non-null source that is not a BitmapSource is read as a D3DImage.
                    pixW = (es.NewValue as System.Windows.Interop.D3DImage).PixelWidth;
                    pixH = (es.NewValue as System.Windows.Interop.D3DImage).PixelHeight;
                }
            }
            else
            {
                pixW = 0;
                pixH = 0;
            }
            ei.UpdateSize(pixW, pixH);
        }
        public ImageSource Source
        {
            get { return (ImageSource)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register("Source", typeof(ImageSource), typeof(ExactImage), new PropertyMetadata(null, new PropertyChangedCallback(SourcePropertyChangedCallback)));
        public double ViewScale { get; set; }
        static double dpiRate;
        /// <summary>
        /// Must run after the main window has a handle and before any size is computed. Until then
        /// dpiRate is 0, so UpdateSize yields zero Width and OnRender draws nothing. Example: at
        /// 144 DPI the rate is 96/144 ≈ 0.667, so a 300-pixel image at ViewScale 1 becomes 200
        /// device-independent units, which covers 300 screen pixels.
        /// </summary>
        public static void Init()
        {
            var hwnd = new WindowInteropHelper(Application.Current.MainWindow).Handle;
            var graphics = System.Drawing.Graphics.FromHwnd(hwnd);
            dpiRate = 96.0 / graphics.DpiX;
            graphics.Dispose();
        }
        public ExactImage()
        {
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.NearestNeighbor);
            ViewScale = 1;
        }
        public ExactImage(BitmapSource source)
        {
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.NearestNeighbor);
            ViewScale = 1;
            Source = source;
        }
        public int PixelWidth { get; set; }
        public int PixelHeight { get; set; }
        /// <summary>
        /// Width and Height are the FrameworkElement layout sizes. Changing ViewScale takes effect
        /// only on the next call here.
        /// </summary>
        public void UpdateSize(int pixW, int pixH)
        {
            PixelWidth = pixW;
            PixelHeight = pixH;
            Width = PixelWidth * ViewScale * dpiRate;
            Height = PixelHeight * ViewScale * dpiRate;
        }
        public bool IsEmbedded { get; set; }
        protected override void OnRender(DrawingContext drawingContext)
        {
            if (Source != null && Width > 0)
            {
                #region Shadow
                // The shadow is drawn only when the element has no running animations. It is
                // rendered into a separate bitmap, not applied as an effect on this element.
                if (ShadowSoftness > 0 && !HasAnimatedProperties)
                {
                    DropShadowEffect dse = new DropShadowEffect();
                    dse.BlurRadius = ShadowSoftness;
                    dse.ShadowDepth = ShadowDepth;
                    dse.Opacity = ShadowOpacity;
                    // The blur radius that takes effect also sets the margin around the white
                    // rectangle and the bitmap's growth on each side.
                    dse.BlurRadius = 15;
                    dse.ShadowDepth = 5;
                    dse.Color = Color.FromRgb(96, 96, 96);
                    dse.Opacity = 1;
                    dse.RenderingBias = RenderingBias.Performance;
                    dse.Freeze();
                    DrawingVisual dv = new DrawingVisual();
                    dv.Effect = dse;
                    DrawingContext dc = dv.RenderOpen();
                    // The rectangle is inset by the blur radius so the blurred edge stays inside
                    // the bitmap instead of being clipped.
                    dc.DrawRectangle(Brushes.White, null, new Rect(dse.BlurRadius, dse.BlurRadius, Width, Height));
                    dc.Close();

                    double newW = Width + dse.BlurRadius * 2;
                    double newH = Height + dse.BlurRadius * 2;
                    // Bitmap DPI is 96/dpiRate, the screen DPI, so its pixels map one-to-one onto
                    // screen pixels. Drawing it at minus the blur radius lines the white rectangle
                    // up with the image underneath.
                    RenderTargetBitmap rtb = new RenderTargetBitmap(Tool.GetPhysicsSize(newW), Tool.GetPhysicsSize(newH), 96 / dpiRate, 96 / dpiRate, PixelFormats.Pbgra32);
                    rtb.Render(dv);
                    rtb.Freeze();
                    drawingContext.DrawImage(rtb, new Rect(-dse.BlurRadius, -dse.BlurRadius, newW, newH));
                }
                #endregion
                drawingContext.DrawImage(Source, new Rect(0, 0, Width, Height));
                if (IsEmbedded)
                {
                    // L is the size Tool.GetLogicSize returns for 1. It serves as both the pen
                    // thickness and the step between the nested edge lines.
                    double L = Tool.GetLogicSize(1);
                    drawingContext.DrawImage(Source, new Rect(0, 0, Width, Height));
                    // The three pens are black at alpha 128, 80 and 40, so the edge fades inward,
                    // darkest at the outer line.
                    Pen tp = new Pen();
                    tp.Brush = new SolidColorBrush(Color.FromArgb(128, 0, 0, 0));
                    tp.Thickness = L;
                    Pen tp2 = new Pen();
                    tp2.Brush = new SolidColorBrush(Color.FromArgb(80, 0, 0, 0));
                    tp2.Thickness = L;
                    Pen tp3 = new Pen();
                    tp3.Brush = new SolidColorBrush(Color.FromArgb(40, 0, 0, 0));
                    tp3.Thickness = L;
                    // Each line sits at a half-L offset, so a pen of thickness L fills the band
                    // from 0 to L rather than straddling the border. Left and top get three lines
                    // each; the bottom and right edges get two.
                    drawingContext.DrawLine(tp, new Point(L / 2, 0), new Point(L / 2, Height));
                    drawingContext.DrawLine(tp2, new Point(L / 2 + L, 0 + L), new Point(L / 2 + L, Height));
                    drawingContext.DrawLine(tp3, new Point(L / 2 + L + L, 0 + L + L), new Point(L / 2 + L + L, Height - L));
                    drawingContext.DrawLine(tp, new Point(L, L / 2), new Point(Width, L / 2));
                    drawingContext.DrawLine(tp2, new Point(L + L, L / 2 + L), new Point(Width, L / 2 + L));
                    drawingContext.DrawLine(tp3, new Point(L + L + L, L / 2 + L + L), new Point(Width - L, L / 2 + L + L));
                    drawingContext.DrawLine(tp3, new Point(L + L + L, Height - L / 2 - L), new Point(Width - L, Height - L / 2 - L));
                    drawingContext.DrawLine(tp2, new Point(L + L, Height - L / 2), new Point(Width, Height - L / 2));
                    drawingContext.DrawLine(tp2, new Point(Width - L / 2, L + L), new Point(Width - L / 2, Height - L));
                    drawingContext.DrawLine(tp3, new Point(Width - L / 2 - L, L + L + L), new Point(Width - L / 2 - L, Height - L - L));
                }
            }
        }
    }

    /// <summary>
    /// TargetViewport
    /// </summary>
    public sealed class TargetViewport : ExactImage
    {
        /// <summary>
        /// Supplies the target photo whose chart is measured. It is read on both the UI thread and
        /// the drawing thread.
        /// </summary>
        public TargetPanel ViewTargetPanel { get; set; }
        /// <summary>
        /// Signals the drawing thread to rebuild the comparison. Setting it again while a build is
        /// running makes that build's result be dropped and a fresh one start.
        /// </summary>
        public System.Threading.ManualResetEvent UpdateEvent { get; set; }
        System.Threading.Thread drawThread;
        /// <summary>
        /// Volatile so the drawing thread sees the flag set by Dispose on the UI thread.
        /// </summary>
        volatile bool disposed;
        public TargetViewport()
        {
            DropShadowEffect dse = new DropShadowEffect();
            dse.BlurRadius = 15;
            dse.ShadowDepth = 5;
            dse.Opacity = 1;
            dse.Color = Colors.Black;
            dse.Freeze();
            this.Effect = dse;
            UpdateEvent = new System.Threading.ManualResetEvent(false);
            // Each wake-up resets the event first, so any Set that arrives during rendering is
            // kept for the check before publishing and for the next loop pass.
            drawThread = new System.Threading.Thread(() =>
                {
                    while (UpdateEvent.WaitOne() && !disposed)
                    {
                        UpdateEvent.Reset();
                        try
                        {
                            TargetSize targetSize = new TargetSize();
                            Photo targetPhoto = null;
                            // Layout slots and panel state belong to the UI thread, so the photo
                            // copy and output size are prepared through Dispatcher.Invoke. The
                            // heavy work afterwards stays on this thread.
                            Dispatcher.Invoke(new Action(() =>
                                {
                                    targetPhoto = new Photo(new System.IO.FileInfo(ViewTargetPanel.TargetPhoto.Info.FullName));
                                    Rect bnd = System.Windows.Controls.Primitives.LayoutInformation.GetLayoutSlot(this);
                                    int expWidth = Tool.GetPhysicsSize(bnd.Width - 80);
                                    int expHeight = Tool.GetPhysicsSize(bnd.Height - 80);
                                    // The width is split for two images with a one-pixel gap,
                                    // after an 80-unit margin. Example: a 1000-pixel physical
                                    // width gives expWidth 920, and each half gets at most
                                    // (920−1)/2 = 459 pixels.
                                    targetSize = new TargetSize(targetPhoto, (expWidth - 1) / 2, expHeight, false, false);
                                }));
                            Preset cop = Macro.OriginalPreEffect.Clone(targetPhoto);
                            // The base literal matches π/2 to the digits shown, so the expression
                            // reduces to log base π/2 of Scale. Scale 2 gives an exposure of about
                            // 1.53, and Scale 1 gives 0.
                            if (ViewTargetPanel.TargetPhoto.Target.Scale > 1) cop.Exposure = Math.Log(ViewTargetPanel.TargetPhoto.Target.Scale * Math.PI * 0.5, 1.5707963267948966192313216916398) - 1;
                            else if (ViewTargetPanel.TargetPhoto.Target.Scale < 1) cop.Exposure = Math.Log(ViewTargetPanel.TargetPhoto.Target.Scale * Math.PI * 0.5, 1.5707963267948966192313216916398) - 1;
                            else cop.Exposure = 0;
                            targetPhoto.SetCat(ViewTargetPanel.TargetPhoto.Target.GetCat());
                            cop.IsCorrection = false;
                            // The same preset renders twice, once with IsCorrection false for the
                            // left image and once with it true for the right image. Both use the
                            // same TargetSize, so the halves line up.
                            BitmapSource originalBmp = targetPhoto.GetEffect(PhotoObjectType.BitmapSource, cop, true, targetSize, 0, 0, 0, 0, ColorSpace.Srgb, true) as BitmapSource;
                            cop.IsCorrection = true;
                            BitmapSource previewBmp = targetPhoto.GetEffect(PhotoObjectType.BitmapSource, cop, true, targetSize, 0, 0, 0, 0, ColorSpace.Srgb, true) as BitmapSource;
                            DrawingVisual dv = new DrawingVisual();
                            DrawingContext dc = dv.RenderOpen();
                            dc.DrawImage(originalBmp, new Rect(0, 0, Tool.GetLogicSize(originalBmp.PixelWidth), Tool.GetLogicSize(originalBmp.PixelHeight)));
                            // The right image starts one physical pixel past the left image's
                            // width, leaving the gap that the halved width reserved.
                            dc.DrawImage(previewBmp, new Rect(Tool.GetLogicSize(originalBmp.PixelWidth + 1), 0, Tool.GetLogicSize(previewBmp.PixelWidth), Tool.GetLogicSize(previewBmp.PixelHeight)));
                            double uncorrectedSum = 0, correctedSum = 0;
                            int finalCount = 0;
                            var zoneBase = ViewTargetPanel.TargetPhoto.Target.GetZones();
                            for (int dcr = 0; dcr < ViewTargetPanel.TargetPhoto.Target.Chart.Row; dcr++)
                                for (int dcc = 0; dcc < ViewTargetPanel.TargetPhoto.Target.Chart.Column; dcc++)
                                    if (ViewTargetPanel.TargetPhoto.Target.Chart[dcr, dcc].Valid)
                                    {
                                        // The patch's reference Lab value becomes an sRGB fill.
                                        // That colour is drawn as a disc on both halves at the
                                        // zone centre, so the rendered patch can be compared by
                                        // eye with its target.
                                        Srgb referenceSrgb = ViewTargetPanel.TargetPhoto.Target.Chart[dcr, dcc].Lab.ToXyz50().ToXyz65().ToSrgb();
                                        SolidColorBrush scb = new SolidColorBrush(referenceSrgb.Color);
                                        var zp = zoneBase[dcr, dcc];
                                        double logicX = Tool.GetLogicSizeDouble(originalBmp.PixelWidth * zp.CenterX);
                                        double logicY = Tool.GetLogicSizeDouble(originalBmp.PixelHeight * zp.CenterY);
                                        // Zone centres and sizes are fractions of the image, so
                                        // they are multiplied by the pixel dimensions. The disc
                                        // radius is one third of the zone's smaller side.
                                        double logicR = Tool.GetLogicSizeDouble(Math.Min(zp.Width * originalBmp.PixelWidth, zp.Height * originalBmp.PixelHeight) / 3);
                                        dc.DrawEllipse(scb, null, new Point(logicX, logicY), logicR, logicR);
                                        dc.DrawEllipse(scb, null, new Point(logicX + Tool.GetLogicSize(originalBmp.PixelWidth + 1), logicY), logicR, logicR);
                                        Ipt referenceIpt = ViewTargetPanel.TargetPhoto.Target.Chart[dcr, dcc].Lab.ToXyz50().ToXyz65().ToIpt();
                                        // The 3×3 matrix is read in row-major order. Raw channels
                                        // are first clamped to 0..1, so clipped or negative
                                        // readings stay in range.
                                        double[] rgbToLms = targetPhoto.GetRgb2Lms(false, 0);
                                        double mr = Math.Min(1, Math.Max(0, zp.Raw.RC)), mg = Math.Min(1, Math.Max(0, zp.Raw.GC)), mb = Math.Min(1, Math.Max(0, zp.Raw.BC));
                                        double cr = rgbToLms[0] * mr + rgbToLms[1] * mg + rgbToLms[2] * mb, cg = rgbToLms[3] * mr + rgbToLms[4] * mg + rgbToLms[5] * mb, cb = rgbToLms[6] * mr + rgbToLms[7] * mg + rgbToLms[8] * mb;
                                        // A sign-preserving 0.43 power keeps negative components
                                        // negative before they are mixed into I, P and T.
                                        double crs = cr < 0 ? -Math.Pow(-cr, 0.43) : Math.Pow(cr, 0.43), cgs = cg < 0 ? -Math.Pow(-cg, 0.43) : Math.Pow(cg, 0.43), cbs = cb < 0 ? -Math.Pow(-cb, 0.43) : Math.Pow(cb, 0.43);
                                        double cI = crs * 0.4 + cgs * 0.4 + cbs * 0.2, cP = crs * 4.455 + cgs * (-4.851) + cbs * 0.396, cT = crs * 0.8056 + cgs * 0.3572 + cbs * (-1.1628);
                                        Ipt uncorrectedIpt = new Ipt(cI, cP, cT);
                                        uncorrectedSum += referenceIpt.ChromaDistance(uncorrectedIpt);
                                        var cat = ViewTargetPanel.TargetPhoto.Target.GetCat();
                                        // Each row of the correction table has nine terms: three
                                        // linear channels, three pairwise products and three
                                        // squares. The rows give three corrected components before
                                        // the fixed matrix below.
                                        double k0 = cat[0, 0] * mr + cat[0, 1] * mg + cat[0, 2] * mb + cat[0, 3] * mr * mg + cat[0, 4] * mr * mb + cat[0, 5] * mg * mb + cat[0, 6] * mr * mr + cat[0, 7] * mg * mg + cat[0, 8] * mb * mb;
                                        double k1 = cat[1, 0] * mr + cat[1, 1] * mg + cat[1, 2] * mb + cat[1, 3] * mr * mg + cat[1, 4] * mr * mb + cat[1, 5] * mg * mb + cat[1, 6] * mr * mr + cat[1, 7] * mg * mg + cat[1, 8] * mb * mb;
                                        double k2 = cat[2, 0] * mr + cat[2, 1] * mg + cat[2, 2] * mb + cat[2, 3] * mr * mg + cat[2, 4] * mr * mb + cat[2, 5] * mg * mb + cat[2, 6] * mr * mr + cat[2, 7] * mg * mg + cat[2, 8] * mb * mb;
                                        cr = k0 * 0.4002 + k1 * 0.7075 + k2 * (-0.0807);
                                        cg = k0 * (-0.228) + k1 * 1.15 + k2 * 0.0612;
                                        // The third component uses k2 alone, so only the first two
                                        // mix all three values.
                                        cb = k2 * 0.9184;
                                        crs = cr < 0 ? -Math.Pow(-cr, 0.43) : Math.Pow(cr, 0.43);
                                        cgs = cg < 0 ? -Math.Pow(-cg, 0.43) : Math.Pow(cg, 0.43);
                                        cbs = cb < 0 ? -Math.Pow(-cb, 0.43) : Math.Pow(cb, 0.43);
                                        cI = crs * 0.4 + cgs * 0.4 + cbs * 0.2;
                                        cP = crs * 4.455 + cgs * (-4.851) + cbs * 0.396;
                                        cT = crs * 0.8056 + cgs * 0.3572 + cbs * (-1.1628);
                                        Ipt correctedIpt = new Ipt(cI, cP, cT);
                                        correctedSum += referenceIpt.ChromaDistance(correctedIpt);
                                        // Only valid patches add to the sums and the count, and
                                        // the averages below divide by this count.
                                        finalCount++;
                                    }
                            SolidColorBrush csb = new SolidColorBrush(Color.FromArgb(152, 255, 255, 255));
                            // Mean chroma distances are scaled by 100 and formatted to three
                            // significant digits. If no patch is valid, both divisions are 0/0 and
                            // print as NaN.
                            string st1 = string.Format(System.Globalization.CultureInfo.InvariantCulture, Tool.GetStr("Uncorrected") + (uncorrectedSum / finalCount * 100).ToString("G3", System.Globalization.CultureInfo.InvariantCulture)), st2 = string.Format(System.Globalization.CultureInfo.InvariantCulture, Tool.GetStr("Corrected") + (correctedSum / finalCount * 100).ToString("G3", System.Globalization.CultureInfo.InvariantCulture));
                            FormattedText ft1 = new FormattedText(st1, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 18, csb), ft2 = new FormattedText(st2, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 18, csb);
                            dc.DrawText(ft1, new Point(10, Tool.GetLogicSize(originalBmp.PixelHeight) + 10));
                            dc.DrawText(ft2, new Point(Tool.GetLogicSize(originalBmp.PixelWidth) + 10, Tool.GetLogicSize(originalBmp.PixelHeight) + 10));
                            dc.Close();
                            // The height adds a 38-unit strip below the taller image for the two
                            // score lines drawn at 10 units under the images.
                            RenderTargetBitmap rtb = new RenderTargetBitmap(originalBmp.PixelWidth + previewBmp.PixelWidth + 1, Math.Max(originalBmp.PixelHeight, previewBmp.PixelHeight) + Tool.GetPhysicsSize(38), Tool.DpiRatio * 96, Tool.DpiRatio * 96, PixelFormats.Pbgra32);
                            rtb.Render(dv);
                            rtb.Freeze();
                            // A zero-timeout check discards this result if a newer request arrived
                            // during rendering. The loop then rebuilds at once, so stale images
                            // never replace newer ones.
                            if (!UpdateEvent.WaitOne(0))
                                Dispatcher.Invoke(new Action(() =>
                                    {
                                        MainWindow mw = Application.Current.MainWindow as MainWindow;
                                        // The image is shown only if its panel is still the
                                        // selected one. It then hides the other views and disables
                                        // the editing buttons while the comparison is on screen.
                                        if (mw.SelectedTargetPanel == ViewTargetPanel)
                                        {
                                            this.Source = rtb;
                                            this.InvalidateVisual();
                                            mw.thumbnailView.Visibility = mw.zoomView.Visibility = mw.cropView.Visibility = mw.viewTagPanel.Visibility = Visibility.Hidden;
                                            this.Visibility = Visibility.Visible;
                                            mw.CommonButton.IsEnabled = mw.TransformButton.IsEnabled = mw.DetailButton.IsEnabled = mw.SplitButton.IsEnabled = false;
                                        }
                                    }));
                        }
                        catch (Exception e) { Tool.WriteEvent("Target Error.", e); }
                    }
                    // The event is disposed only after the loop has ended, since the thread is its
                    // last user.
                    UpdateEvent.Dispose();
                })
                { Priority = System.Threading.ThreadPriority.BelowNormal, IsBackground = true };
            drawThread.Start();
        }
        /// <summary>
        /// Asks the drawing thread to end; it wakes, sees the flag and disposes the event itself.
        /// </summary>
        public void Dispose()
        {
            // Repeated calls return early, so Set is not reached again after the thread may
            // already have disposed the event.
            if (disposed) return;
            disposed = true;
            UpdateEvent.Set();
        }
    }
}

/*
 * Shows a photo's rendered preview in a rotatable viewport and lets the user crop it with a
 * drag-out rectangle, edge and corner handles or a whole-box move, or rotate it by dragging around
 * the image's outer edge. ViewCropFit picks the preview size and signals a background thread,
 * which renders the photo's preset into a shared Direct3D surface and hands it back to the UI
 * thread; ViewSurface then lays out the viewport, the shadow, the mask and the handles. Crop
 * bounds live in CropX, CropY, CropW and CropH as fractions of the viewport size. SetCropParameter
 * and SetInner must both run after each crop change so the mask, grid and handles match the new
 * crop. Every edit is then reported through CropEventHandler.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Threading;
using System.Security.Permissions;
using System.Collections.Generic;
using Zalvovex.Core;

namespace Zalvovex
{
    public sealed class CropViewport : Canvas, IDisposable
    {
        /// <summary>
        /// Nine invisible drag handles: four corners (1 top-left, 2 top-right, 3 bottom-left, 4
        /// bottom-right), four edges named by the two corners they join, and thumb1234 covering the
        /// crop interior for moving the whole box.
        /// </summary>
        private Thumb thumb1;
        private Thumb thumb2;
        private Thumb thumb3;
        private Thumb thumb4;
        private Thumb thumb12;
        private Thumb thumb34;
        private Thumb thumb13;
        private Thumb thumb24;
        private Thumb thumb1234;
        /// <summary>
        /// bigRect is the image outline, rotated with the image, and smallRect is the crop box in
        /// MaskCanvas coordinates; the mask path fills bigRect minus smallRect.
        /// </summary>
        private RectangleGeometry bigRect;
        private RectangleGeometry smallRect;
        private Rectangle rotateGrid;
        /// <summary>
        /// 0 when the pointer is not over the rotate band; 1 to 4 select above, right, below or
        /// left of the image, which sets the drag axis and sign used in ParentGridMouseMove.
        /// </summary>
        private int dragRotateStatus = 0;
        private bool isDraggingCrop = false;
        /// <summary>
        /// Both start points are in MaskCanvas coordinates, which are unrotated, unlike this
        /// control's own coordinates.
        /// </summary>
        private Point dragCropStartPoint;
        private Point dragRotateStartPoint;
        /// <summary>
        /// Written on the UI thread by ViewCropFit and read by the render thread as one snapshot
        /// per pass.
        /// </summary>
        private int updateWidth;
        private int updateHeight;
        private double updateScale;
        /// <summary>
        /// Counts opacity animations started by ViewGrid and not yet completed; the last one to
        /// finish clears the animation layer.
        /// </summary>
        private int viewGridAnimationCount;

        public Photo CropPhoto { get; set; }
        public D3DImage Img { get; set; }
        public System.Threading.ManualResetEvent UpdateEvent { get; set; }
        public BoxSlider RotateSlider { get; set; }
        public Canvas MaskCanvas { get; set; }
        public Canvas ShadowRect { get; set; }
        public RotateTransform RotateControl { get; set; }
        public RotateTransform ShadowControl { get; set; }
        public Action<ActCrop> CropEventHandler { get; set; }
        Border previewTextPanel;
        TextBlock previewText;
        /// <summary>
        /// Crop bounds as fractions of this viewport's Width and Height in its unrotated frame;
        /// they can fall outside 0 to 1 after SetMaxBound's 90-degree branch.
        /// </summary>
        public double CropX { get; set; }
        public double CropY { get; set; }
        public double CropW { get; set; }
        public double CropH { get; set; }
        /// <summary>
        /// Set by ViewCropFit; when true, ViewSurface replaces the preset's crop with the largest
        /// fitting one.
        /// </summary>
        bool updateMaxBound;
        /// <summary>
        /// volatile because the render thread reads it after each wake-up.
        /// </summary>
        volatile bool disposed;
        /// <summary>
        /// Layout slot captured in ViewCropFit; ViewSurface centres the viewport inside it.
        /// </summary>
        Rect updateLayoutRect;

        /// <summary>
        /// Builds the sibling visuals (mask, shadow, rotate grid) in the parent panel on attach,
        /// because they must sit outside this rotated canvas to overlay it unrotated.
        /// </summary>
        protected override void OnVisualParentChanged(DependencyObject oldParent)
        {
            base.OnVisualParentChanged(oldParent);
            // Acts only on a fresh attach, where a parent now exists and none did before;
            // detaching or reparenting between two live parents does nothing.
            if (this.Parent == null || oldParent != null)
                return;

            // Siblings from an earlier attach are removed from their old panel before new ones are
            // created below.
            if (this.MaskCanvas != null)
            {
                (this.MaskCanvas.Parent as Panel).Children.Remove(this.MaskCanvas);
                (this.rotateGrid.Parent as Panel).Children.Remove(this.rotateGrid);
                (this.ShadowRect.Parent as Panel).Children.Remove(this.ShadowRect);
            }

            // The visibility handler, the event and the render thread are made on the first attach
            // only; a later attach reuses them.
            if (UpdateEvent == null)
            {
                // Mouse handlers go on the parent, not this control, so dragging works in the band
                // around the image as well as over it.
                IsVisibleChanged +=
                    (sender, ea) =>
                    {
                        if (IsVisible)
                        {
                            (this.Parent as UIElement).MouseLeftButtonDown += ParentGridMouseLeftButtonDown;
                            (this.Parent as UIElement).MouseLeftButtonUp += ParentGridMouseLeftButtonUp;
                            (this.Parent as UIElement).MouseMove += ParentGridMouseMove;
                            // The shadow needs pixel shader 3.0; without it the shadow stays
                            // hidden.
                            if (RenderCapability.IsPixelShaderVersionSupported(3, 0))
                                this.ShadowRect.Visibility = Visibility.Visible;
                            else
                                this.ShadowRect.Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            (this.Parent as UIElement).MouseLeftButtonDown -= ParentGridMouseLeftButtonDown;
                            (this.Parent as UIElement).MouseLeftButtonUp -= ParentGridMouseLeftButtonUp;
                            (this.Parent as UIElement).MouseMove -= ParentGridMouseMove;
                            // Hiding the viewport also hides all three siblings and clears any
                            // rotate cursor left on the parent.
                            this.MaskCanvas.Visibility = this.rotateGrid.Visibility = this.ShadowRect.Visibility = Visibility.Collapsed;
                            (this.Parent as FrameworkElement).Cursor = null;
                        }
                    };

                UpdateEvent = new ManualResetEvent(false);

                // One background render thread, lowest priority, looping until Dispose asks it to
                // end; as a background thread it also ends with the process.
                new Thread(
                    () =>
                    {
                        while (true)
                        {
                            // Wait, then check disposed before Reset, so the Set from Dispose ends
                            // the loop instead of starting a render.
                            UpdateEvent.WaitOne();
                            if (disposed) break;
                            // Resetting before rendering lets a Set that arrives during the render
                            // be seen by WaitOne(0) below.
                            UpdateEvent.Reset();

                            // TryEnter does not block; if another thread holds the memory lock,
                            // the render still runs, and only the out-of-memory handler takes the
                            // lock.
                            bool memoryLocked = Monitor.TryEnter(Tool.MemoryLocker);
                            try
                            {
                                // Photo and size are copied once so the values in use stay fixed
                                // for this pass while the UI thread keeps writing the fields.
                                Photo photo = CropPhoto;
                                int width = updateWidth, height = updateHeight;
                                double scale = updateScale;

                                // The photo info is filled here, on the background thread, if it
                                // was not filled before.
                                if (!photo.Info.IsFill)
                                    photo.FillInfo(false, null);

                                Preset effect = photo.CreatePreset();
                                // Renders the preset into the shared surface at the snapshot
                                // width, height and scale.
                                photo.GetEffect(PhotoObjectType.Surface, effect, true, new TargetSize(0, 0, width, height, scale), 0.000, 0, 0.000, 1.000, ColorSpace.UnknownRgb, true);
                            
                                // If another update was requested during the render, this result
                                // is not shown and the loop renders again at once.
                                if (!UpdateEvent.WaitOne(0))
                                    this.Dispatcher.Invoke(
                                    (Action)
                                        delegate
                                        {
                                            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
                                            // Shows the result only while the transform panel is
                                            // open.
                                            if (mainWindow.TransformPanel.IsVisible)
                                            {
                                                // When the cached preview tag is showing,
                                                // ViewCropFit has already laid out the viewport, so
                                                // only the back buffer is rebound and marked dirty;
                                                // otherwise ViewSurface lays everything out again.
                                                if (mainWindow.viewTagPanel.IsVisible)
                                                {
                                                    try
                                                    {
                                                        Img.Lock();
                                                        Img.SetBackBuffer(D3DResourceType.IDirect3DSurface9, DllProxy.Surface.Ptr);
                                                        // D3DImage requires Lock and Unlock around
                                                        // SetBackBuffer and AddDirtyRect; the dirty rect
                                                        // covers the whole image so it is fully redrawn.
                                                        if (!DllProxy.Surface.IsInvalid) Img.AddDirtyRect(new Int32Rect(0, 0, Img.PixelWidth, Img.PixelHeight));
                                                    }
                                                    finally
                                                    {
                                                        Img.Unlock();
                                                    }
                                                }
                                                else
                                                    ViewSurface(effect);

                                                // Once a full render is shown, the other views and
                                                // the preview tag are hidden and the editing buttons
                                                // and panels are enabled again.
                                                mainWindow.zoomView.Visibility = mainWindow.targetView.Visibility = mainWindow.thumbnailView.Visibility = mainWindow.viewTagPanel.Visibility = Visibility.Collapsed;
                                                this.Visibility = Visibility.Visible;
                                                mainWindow.CommonButton.IsEnabled = mainWindow.TransformButton.IsEnabled = mainWindow.DetailButton.IsEnabled = mainWindow.SplitButton.IsEnabled = mainWindow.CommonPanel.IsEnabled = mainWindow.TransformPanel.IsEnabled = mainWindow.DetailPanel.IsEnabled = mainWindow.SplitPanel.IsEnabled = true;
                                            }
                                        }
                                    );
                            }
                            catch (OutOfMemoryException)
                            {
                                // Without the lock, it waits for it, clears cached images and
                                // forces a collection; finally releases the lock. If the lock was
                                // already held, the user gets the memory error message.
                                if (!memoryLocked)
                                {
                                    if (!memoryLocked)
                                    {
                                        Monitor.Enter(Tool.MemoryLocker);
                                        memoryLocked = true;
                                    }
                                    Photo.ClearCacheImage();
                                    GC.Collect();
                                }
                                else
                                    Tool.ShowMessage(Tool.GetStr("MemoryError"));
                            }
                            catch (Exception ex)
                            {
                                Tool.WriteEvent("CropViewport update error.", ex);
                            }
                            finally
                            {
                                // Releases the memory lock only if this pass took it, whether by
                                // TryEnter or in the out-of-memory handler.
                                if (memoryLocked)
                                    Monitor.Exit(Tool.MemoryLocker);
                            }
                        }
                        // Reached only after Dispose breaks the loop, so the event is disposed by
                        // the only thread that waits on it.
                        UpdateEvent.Dispose();
                    }
                )
                { Priority = ThreadPriority.Lowest, IsBackground = true }.Start();
            }
            // A fresh D3DImage on each attach; OnRender draws it and both present paths bind the
            // shared surface to it.
            Img = new D3DImage();

            VerticalAlignment = VerticalAlignment.Top;
            HorizontalAlignment = HorizontalAlignment.Left;

            System.Windows.Shapes.Path path = new System.Windows.Shapes.Path();
            bigRect = new RectangleGeometry();
            smallRect = new RectangleGeometry();
            // Exclude leaves the ring between the image outline and the crop box, which is the
            // darkened area outside the crop.
            path.Data = new CombinedGeometry(GeometryCombineMode.Exclude, bigRect, smallRect);
            // With shader support the mask gets a soft drop shadow at alpha 180; without it, no
            // effect and a darker alpha 230.
            if (RenderCapability.IsPixelShaderVersionSupported(3, 0))
            {
                DropShadowEffect shadowEffect2 = new DropShadowEffect();
                shadowEffect2.BlurRadius = 5;
                shadowEffect2.ShadowDepth = 0;
                shadowEffect2.Freeze();
                path.Effect = shadowEffect2;
                path.Fill = new SolidColorBrush(Color.FromArgb(180, 0, 0, 0));
            }
            else
                path.Fill = new SolidColorBrush(Color.FromArgb(230, 0, 0, 0));
            path.Fill.Freeze();
            
            // MaskCanvas is a sibling spanning grid columns 0 and 1 of row 0, with this control's
            // alignment; its Margin is set to match this control's in ViewSurface.
            MaskCanvas = new Canvas();
            MaskCanvas.UseLayoutRounding = true;
            MaskCanvas.Opacity = 0.8;
            (this.Parent as Panel).Children.Add(MaskCanvas);
            Grid.SetColumn(MaskCanvas, 0);
            Grid.SetColumnSpan(MaskCanvas, 2);
            Grid.SetRow(MaskCanvas, 0);
            Grid.SetRowSpan(MaskCanvas, 1);
            MaskCanvas.VerticalAlignment = this.VerticalAlignment;
            MaskCanvas.HorizontalAlignment = this.HorizontalAlignment;
            // Clipping to bigRect, which turns with RotateControl, keeps the mask and handles
            // within the rotated image.
            MaskCanvas.Clip = this.bigRect;
            MaskCanvas.Children.Add(path);

            RotateControl = new RotateTransform();


            // The same transform turns the image and the mask outline; ViewSurface sets its centre
            // and angle.
            this.RenderTransform = RotateControl;
            bigRect.Transform = RotateControl;

            ShadowControl = new RotateTransform();

            // ShadowRect is a dark panel under the image whose drop shadow gives depth; it rotates
            // about its own centre by ShadowControl.
            ShadowRect = new Canvas();
            ShadowRect.Background = new SolidColorBrush(Color.FromRgb(28, 28, 28));
            ShadowRect.Background.Freeze();
            ShadowRect.RenderTransformOrigin = new Point(0.5, 0.5);
            ShadowRect.RenderTransform = ShadowControl;

            DropShadowEffect shadowEffect = new DropShadowEffect();
            shadowEffect.BlurRadius = 15;
            shadowEffect.ShadowDepth = 5;
            shadowEffect.Opacity = 1;
            shadowEffect.Color = Colors.Black;
            ShadowRect.Effect = shadowEffect;
            ShadowRect.Visibility = this.Visibility;

            Panel parent = this.Parent as Panel;
            // Inserted just before this control in the parent's children, so it draws beneath the
            // image.
            parent.Children.Insert(parent.Children.IndexOf(this), ShadowRect);
            Grid.SetColumn(ShadowRect, 0);
            Grid.SetColumnSpan(ShadowRect, 2);
            Grid.SetRow(ShadowRect, 0);
            Grid.SetRowSpan(ShadowRect, 1);
            ShadowRect.VerticalAlignment = this.VerticalAlignment;
            ShadowRect.HorizontalAlignment = this.HorizontalAlignment;

            // Macro.Pixel1 is the line thickness and length the tile size, from
            // Tool.GetLogicSize(30); the three drawings below place thin lines along each tile's
            // bottom and right edges.
            double pixel = Macro.Pixel1;

            double length = Tool.GetLogicSize(30);

            GeometryGroup gg1 = new GeometryGroup();
            gg1.Children.Add(new RectangleGeometry(new Rect(0, length - pixel, length, pixel)));
            gg1.Children.Add(new RectangleGeometry(new Rect(length - pixel, 0, pixel, length - pixel)));
            GeometryDrawing gd1 = new GeometryDrawing(new SolidColorBrush(Color.FromArgb(72, 255, 255, 255)), null, gg1);

            GeometryGroup gg2 = new GeometryGroup();
            gg2.Children.Add(new RectangleGeometry(new Rect(0, length - pixel * 3, pixel, pixel)));
            gg2.Children.Add(new RectangleGeometry(new Rect(0, length - pixel * 2, length - pixel, pixel)));
            gg2.Children.Add(new RectangleGeometry(new Rect(length - pixel * 2, 0, pixel, length - pixel * 2)));
            gg2.Children.Add(new RectangleGeometry(new Rect(length - pixel * 3, 0, pixel, pixel)));
            GeometryDrawing gd2 = new GeometryDrawing(new SolidColorBrush(Color.FromArgb(72, 96, 96, 96)), null, gg2);

            GeometryGroup gg3 = new GeometryGroup();
            gg3.Children.Add(new RectangleGeometry(new Rect(pixel, length - pixel * 3, length - pixel * 3, pixel)));
            gg3.Children.Add(new RectangleGeometry(new Rect(length - pixel * 3, pixel, pixel, length - pixel * 4)));
            GeometryDrawing gd3 = new GeometryDrawing(new SolidColorBrush(Color.FromArgb(72, 0, 0, 0)), null, gg3);

            DrawingGroup dg = new DrawingGroup();
            dg.Children = new DrawingCollection { gd1, gd2, gd3 };

            // The brush repeats one drawing per length-by-length tile in absolute units, so the
            // grid's spacing stays the same at any crop size.
            DrawingBrush dBrush = new DrawingBrush(dg);
            dBrush.TileMode = TileMode.Tile;
            dBrush.ViewportUnits = BrushMappingMode.Absolute;
            dBrush.Viewport = new Rect(0, 0, length, length);
            dBrush.Stretch = Stretch.None;
            dBrush.Freeze();

            // The rotate grid starts hidden and transparent; ViewGrid fades it in while rotating,
            // and SetInner sizes it to the crop box.
            this.rotateGrid = new Rectangle();
            rotateGrid.Stroke = null;
            rotateGrid.Fill = dBrush;
            rotateGrid.Opacity = 0;
            rotateGrid.Visibility = Visibility.Collapsed;
            (this.Parent as Panel).Children.Add(this.rotateGrid);
            Grid.SetColumn(this.rotateGrid, 0);
            Grid.SetColumnSpan(this.rotateGrid, 2);
            Grid.SetRow(this.rotateGrid, 0);
            Grid.SetRowSpan(this.rotateGrid, 1);
            rotateGrid.VerticalAlignment = VerticalAlignment;
            rotateGrid.HorizontalAlignment = HorizontalAlignment;


            this.thumb1 = new Thumb();
            this.thumb2 = new Thumb();
            this.thumb3 = new Thumb();
            this.thumb4 = new Thumb();

            thumb1.Cursor = Cursors.SizeNWSE;
            thumb2.Cursor = Cursors.SizeNESW;
            thumb3.Cursor = Cursors.SizeNESW;
            thumb4.Cursor = Cursors.SizeNWSE;
            // Corners are 30 by 30; SetInner places each one centred on its crop corner by
            // offsetting 15.
            thumb1.Width = thumb2.Width = thumb3.Width = thumb4.Width = thumb1.Height = thumb2.Height = thumb3.Height = thumb4.Height = 30;
            // Opacity 0 keeps the handles invisible while they still receive mouse input.
            thumb1.Opacity = thumb2.Opacity = thumb3.Opacity = thumb4.Opacity = 0;

            thumb1.DragDelta += CropThumbDragDelta;
            thumb2.DragDelta += CropThumbDragDelta;
            thumb3.DragDelta += CropThumbDragDelta;
            thumb4.DragDelta += CropThumbDragDelta;

            this.thumb12 = new Thumb();
            this.thumb24 = new Thumb();
            this.thumb13 = new Thumb();
            this.thumb34 = new Thumb();

            thumb12.Cursor = Cursors.SizeNS;
            thumb24.Cursor = Cursors.SizeWE;
            thumb13.Cursor = Cursors.SizeWE;
            thumb34.Cursor = Cursors.SizeNS;
            thumb12.DragDelta += CropThumbDragDelta;
            thumb24.DragDelta += CropThumbDragDelta;
            thumb13.DragDelta += CropThumbDragDelta;
            thumb34.DragDelta += CropThumbDragDelta;
            thumb12.Height = thumb34.Height = thumb24.Width = thumb13.Width = 30;
            thumb12.Opacity = thumb24.Opacity = thumb13.Opacity = thumb34.Opacity = 0;

            this.thumb1234 = new Thumb();
            thumb1234.Cursor = Cursors.SizeAll;
            thumb1234.DragDelta += CropThumbDragDelta;
            thumb1234.Opacity = 0;

            // thumb1234 is added first, so edges and corners added after it draw above it and win
            // hit-testing where they overlap.
            MaskCanvas.Children.Add(thumb1234);
            MaskCanvas.Children.Add(thumb12);
            MaskCanvas.Children.Add(thumb24);
            MaskCanvas.Children.Add(thumb13);
            MaskCanvas.Children.Add(thumb34);

            MaskCanvas.Children.Add(thumb1);
            MaskCanvas.Children.Add(thumb2);
            MaskCanvas.Children.Add(thumb3);
            MaskCanvas.Children.Add(thumb4);

            // A tip label is built and added as a child; it stays collapsed and nothing in this
            // class shows it.
            this.previewTextPanel = new Border();
            previewTextPanel.CornerRadius = new CornerRadius(5);
            previewTextPanel.Opacity = 0.75;
            previewTextPanel.Background = System.Windows.Media.Brushes.White;
            previewTextPanel.Padding = new Thickness(8, 6, 8, 6);
            previewTextPanel.Visibility = Visibility.Collapsed;

            this.previewText = new TextBlock();
            previewText.Text = Tool.GetStr("PreviewTip");
            previewText.FontSize = 18;
            previewTextPanel.Child = previewText;
            this.Children.Add(previewTextPanel);
        }

        /// <summary>
        /// Presents the newly rendered surface: sizes and centres the viewport and the shadow,
        /// applies rotation and crop from the preset, then binds the surface to Img.
        /// </summary>
        private void ViewSurface(Preset effect)
        {
            // The viewport takes the render size converted to logical units, and the margin
            // centres it in the slot captured by ViewCropFit.
            this.Width = Tool.GetLogicSize(this.updateWidth);
            this.Height = Tool.GetLogicSize(this.updateHeight);
            this.Margin = new Thickness((this.updateLayoutRect.Width - this.Width) / 2, (this.updateLayoutRect.Height - this.Height) / 2, 0, 0);
            MaskCanvas.Margin = this.Margin;
            // The shadow is inset by one unit on every side so its edges stay hidden under the
            // image.
            ShadowRect.Width = this.Width - 2;
            ShadowRect.Height = this.Height - 2;
            ShadowRect.Margin = new Thickness(this.Margin.Left + 1, this.Margin.Top + 1, 0, 0);

            // The shadow direction is picked from the base angle, so after rotation by a quarter
            // or half turn the shadow falls to the same side of the screen.
            double angle = Tool.GetBaseAngle(effect.Rotate);
            if (angle == 0)
                (ShadowRect.Effect as DropShadowEffect).Direction = 315;
            else if (angle == 180 || angle == -180)
                (ShadowRect.Effect as DropShadowEffect).Direction = 135;
            else if (angle == 90 || angle == 270)
                (ShadowRect.Effect as DropShadowEffect).Direction = 45;
            else
                (ShadowRect.Effect as DropShadowEffect).Direction = 225;
            // Rotation is about the viewport centre, matching ShadowRect's centre origin.
            RotateControl.CenterX = Width / 2;
            RotateControl.CenterY = Height / 2;
            RotateControl.Angle = effect.Rotate;
            ShadowControl.Angle = effect.Rotate;
            CropX = effect.CropX;
            CropY = effect.CropY;
            CropW = effect.CropW;
            CropH = effect.CropH;
            // SetMaxBound runs after the crop is loaded from the preset and before SetInner, so
            // SetInner lays out the replaced crop.
            if (updateMaxBound)
                SetMaxBound();
            SetInner();

            // Clears the NearestNeighbor mode that ViewCropFit may set on hardware without shader
            // 3.0.
            if (RenderOptions.GetBitmapScalingMode(this) != BitmapScalingMode.Unspecified)
                RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.Unspecified);

            // Locking the surface object keeps OnRender from drawing while the back buffer is
            // rebound.
            lock (DllProxy.Surface)
            {
                try
                {
                    Img.Lock();
                    Img.SetBackBuffer(D3DResourceType.IDirect3DSurface9, DllProxy.Surface.Ptr);

                    if (!DllProxy.Surface.IsInvalid) Img.AddDirtyRect(new Int32Rect(0, 0, Img.PixelWidth, Img.PixelHeight));
                }
                finally
                {
                    Img.Unlock();
                }
            }
        }

        /// <summary>
        /// Draws only after ViewSurface has given the viewport a width, under the same lock as the
        /// back-buffer binding.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            if (this.Width > 0)
                lock (DllProxy.Surface)
                    dc.DrawImage(Img, new Rect(0, 0, this.Width, this.Height));
        }

        /// <summary>
        /// Starts a fit-to-area preview of CropPhoto: sizes the render from the layout slot, shows
        /// a cached JPEG preview at once if one applies, then signals the render thread for the
        /// full render.
        /// </summary>
        public void ViewCropFit(bool isMaxBound)
        {
            Preset effect = CropPhoto.CreatePreset();
            this.updateLayoutRect = LayoutInformation.GetLayoutSlot(this);

            // Leaves a 120-unit border around the image and never lets the area fall below 10
            // physical pixels.
            int imageAreaWidth = Math.Max(10, Tool.GetPhysicsSize(this.updateLayoutRect.Width - 120));
            int imageAreaHeight = Math.Max(10, Tool.GetPhysicsSize(this.updateLayoutRect.Height - 120));

            // Scale is the larger of the two photo-to-area ratios, with width and height swapped
            // for a quarter-turn, and is never below 1, so the render never enlarges the photo.
            // E.g. 6000x4000 in a 1200x800 area gives scale 5.
            if (Tool.GetBaseAngle(effect.Rotate) == 90 || Tool.GetBaseAngle(effect.Rotate) == -90)
                this.updateScale = Math.Max(Math.Max((double)CropPhoto.Info.Height / imageAreaWidth, (double)CropPhoto.Info.Width / imageAreaHeight), 1.000);
            else
                this.updateScale = Math.Max(Math.Max((double)CropPhoto.Info.Width / imageAreaWidth, (double)CropPhoto.Info.Height / imageAreaHeight), 1.000);

            // With scale 5 the 6000x4000 photo renders at 1200x800; the cast truncates fractions.
            this.updateWidth = (int)(CropPhoto.Info.Width / this.updateScale);
            this.updateHeight = (int)(CropPhoto.Info.Height / this.updateScale);
            // At exactly 90 or -90 degrees an even size drops by one, so 1200x800 becomes
            // 1199x799.
            if (effect.Rotate == 90 || effect.Rotate == -90)
            {
                this.updateWidth = this.updateWidth % 2 == 0 ? this.updateWidth - 1 : this.updateWidth;
                this.updateHeight = this.updateHeight % 2 == 0 ? this.updateHeight - 1 : this.updateHeight;
            }

            // Without pixel shader 3.0 the viewport uses nearest-neighbour scaling until
            // ViewSurface next resets it.
            if (!RenderCapability.IsPixelShaderVersionSupported(3, 0))
                RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.NearestNeighbor);
            
            FileInfo f = new FileInfo(CropPhoto.Info.FullName);
            // The cache path is a folder named by the hex hash of the photo's folder path, holding
            // a file named by the hex FileHashCode with a .jpeg extension.
            string subFolder = Macro.CachePath + string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:X}\\", f.Directory.FullName.GetHashCode());
            string fileFullName = subFolder + string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:X}.jpeg", CropPhoto.Info.FileHashCode);

            // Stored before the cached preview below and the render thread call ViewSurface, which
            // applies SetMaxBound when this is true.
            this.updateMaxBound = isMaxBound;
            // The cached preview is used only when the pool has no object for this hash, the cache
            // file exists and the photo info is already filled.
            if (ObjectPool.Get(CropPhoto.Info.FileHashCode) == null && File.Exists(fileFullName) && CropPhoto.Info.IsFill)
            {
                FileInfo fi = new FileInfo(fileFullName);

                Photo photo = new Photo(fi);
                photo.ConfigInfo = CropPhoto.ConfigInfo;
                photo.Info = CropPhoto.Info.Clone();
                photo.SetCat(this.CropPhoto.GetCat());
                using (FileStream stream = new FileStream(fileFullName, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.RandomAccess))
                {
                    // With DelayCreation the decoder is used here to read the first frame's pixel
                    // size, which replaces the original photo dimensions.
                    var jpegDecoder = new JpegBitmapDecoder(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                    photo.Info.Width = jpegDecoder.Frames[0].PixelWidth;
                    photo.Info.Height= jpegDecoder.Frames[0].PixelHeight;
                }
                photo.Info.FullName = fi.FullName;
                photo.Info.Length = fi.Length;
                photo.Info.LastWriteTimeUtc = fi.LastWriteTimeUtc;
                photo.Info.IsCache = true;
                TargetSize size = new TargetSize(photo, this.updateWidth, this.updateHeight, false, true);
                // Renders the cached image synchronously on the UI thread and presents it through
                // ViewSurface before the full render starts.
                photo.GetEffect(PhotoObjectType.Surface, effect, true, size, 0.000, 0, 0.000, 1.000, ColorSpace.UnknownRgb, true);
                this.ViewSurface(effect);

                MainWindow mainWindow = (Application.Current.MainWindow as MainWindow).mainWindow;

                mainWindow.viewTagText.Text = Tool.GetStr("PreviewTip");
                mainWindow.viewTagPanel.Visibility = Visibility.Visible;
                mainWindow.viewTagPanel.HorizontalAlignment = this.HorizontalAlignment;
                mainWindow.viewTagPanel.VerticalAlignment = this.VerticalAlignment;
                // UpdateLayout measures the tag so ActualWidth and ActualHeight are valid for the
                // margin below.
                mainWindow.viewTagPanel.UpdateLayout();
                // Centres the tag horizontally on the image's right edge and puts its bottom 15
                // units above the image's bottom edge.
                mainWindow.viewTagPanel.Margin = new Thickness(Margin.Left + Width - mainWindow.viewTagPanel.ActualWidth / 2, Margin.Top + Height - mainWindow.viewTagPanel.ActualHeight - 15, 0, 0);

                mainWindow.zoomView.Visibility = mainWindow.targetView.Visibility = mainWindow.thumbnailView.Visibility = Visibility.Collapsed;
                mainWindow.viewTagPanel.Visibility = this.Visibility = Visibility.Visible;
            }
            // Signals the full render in every case; the render thread then replaces the cached
            // preview and hides the tag.
            this.UpdateEvent.Set();
        }

        /// <summary>
        /// Tests whether a crop rectangle in MaskCanvas coordinates lies inside the rotated image.
        /// </summary>
        bool InCropViewport(Rect rect)
        {
            double arc = Tool.GetBaseAngle(RotateControl.Angle);
            // At base angles 0 and 180 the rectangle also has to map to whole photo pixels
            // strictly inside the photo: start rounded up above 0 and end below the photo size.
            if (arc == 0 || arc == 180)
            {
                double x = rect.Left / Width;
                double y = rect.Top / Height;
                double w = rect.Width / Width;
                double h = rect.Height / Height;

                // E.g. Width 600 with a 6000-pixel photo: Left 30 is fraction 0.05, so xr 300 and
                // xrInt 300; a fractional xr is rounded up and the width shrinks by the shift
                // before flooring.
                double xr = x * CropPhoto.Info.Width;
                int xrInt = (int)Math.Ceiling(xr);
                double yr = y * CropPhoto.Info.Height;
                int yrInt = (int)Math.Ceiling(yr);
                double wr = w * CropPhoto.Info.Width - (xr - xrInt);
                int wrFloor = (int)Math.Floor(wr);
                double hr = h * CropPhoto.Info.Height - (yr - yrInt);
                int hrFloor = (int)Math.Floor(hr);

                // TranslatePoint into this control's rotated frame maps each corner of the
                // unrotated crop box into image space, where inBound checks it against the image's
                // width and height.
                return xrInt > 0 && yrInt > 0 && (xrInt + wrFloor < CropPhoto.Info.Width) && (yrInt + hrFloor < CropPhoto.Info.Height) &&
                    inBound(MaskCanvas.TranslatePoint(rect.TopLeft, this))
                        && inBound(MaskCanvas.TranslatePoint(rect.TopRight, this))
                        && inBound(MaskCanvas.TranslatePoint(rect.BottomLeft, this))
                        && inBound(MaskCanvas.TranslatePoint(rect.BottomRight, this));
            }
            else
                return inBound(MaskCanvas.TranslatePoint(rect.TopLeft, this))
                        && inBound(MaskCanvas.TranslatePoint(rect.TopRight, this))
                        && inBound(MaskCanvas.TranslatePoint(rect.BottomLeft, this))
                        && inBound(MaskCanvas.TranslatePoint(rect.BottomRight, this));
        }

        /// <summary>
        /// Returns the rectangle for moving a point from moveFrom to moveTo, kept inside the image.
        /// With an empty size the rectangle spans moveTo and the fixed opposite corner fix;
        /// otherwise it is moveTo with that size.
        /// </summary>
        Rect GetMoveRect(Point moveFrom, Point moveTo, Size size, Point fix)
        {
            Rect result;
            // Rect(Point, Point) orders the two corners, so the result stays valid when moveTo
            // crosses past fix.
            if (size.IsEmpty)
                result = new Rect(moveTo, fix);
            else
                result = new Rect(moveTo, size);

            // If the target rectangle does not fit, the point walks from moveFrom toward moveTo in
            // small steps and stops each axis at the last position that fits.
            if (!InCropViewport(result))
            {
                Point lastMove = moveFrom;
                bool ox = moveTo.X > lastMove.X;
                bool oy = moveTo.Y > lastMove.Y;
                // Steps are scaled so the dominant axis moves 0.25 per step: from (100,100) to
                // (110,104), x is 40, dx 0.25 and dy 0.1. When moveTo equals moveFrom, dx and dy
                // come out NaN, both flags are false and the result is moveFrom.
                double x = Math.Max(Math.Abs(moveTo.X - lastMove.X), Math.Abs(moveTo.Y - lastMove.Y)) * 4;
                double dx = (moveTo.X - lastMove.X) / x;
                double dy = (moveTo.Y - lastMove.Y) / x;

                // An axis whose step is 0.001 or less counts as not moving and is never stepped.
                bool mx = Math.Abs(dx) > 0.001;
                bool my = Math.Abs(dy) > 0.001;
                // X and Y steps alternate so a rectangle can slide along one edge while the other
                // axis is blocked.
                for (bool stepX = true; mx || my; stepX = !stepX)
                {
                    if (stepX && mx)
                    {
                        Rect nextRect;
                        if (size.IsEmpty)
                            nextRect = new Rect(new Point(lastMove.X + dx, lastMove.Y), fix);
                        else
                            nextRect = new Rect(new Point(lastMove.X + dx, lastMove.Y), size);

                        // A step is taken only if it does not overshoot moveTo on that axis and
                        // the stepped rectangle still fits; otherwise that axis stops for good.
                        if ((ox && lastMove.X + dx <= moveTo.X) || (!ox && lastMove.X + dx >= moveTo.X))
                            if (InCropViewport(nextRect))
                            {
                                lastMove.X += dx;
                                continue;
                            }
                        mx = false;
                    }
                    if (!stepX && my)
                    {
                        Rect nextRect;
                        if (size.IsEmpty)
                            nextRect = new Rect(new Point(lastMove.X, lastMove.Y + dy), fix);
                        else
                            nextRect = new Rect(new Point(lastMove.X, lastMove.Y + dy), size);
                        if ((oy && lastMove.Y + dy <= moveTo.Y) || (!oy && lastMove.Y + dy >= moveTo.Y))
                            if (InCropViewport(nextRect))
                            {
                                lastMove.Y += dy;
                                continue;
                            }
                        my = false;
                    }
                }
                // The rectangle is rebuilt from the last point that passed, or from moveFrom if no
                // step passed.
                if (size.IsEmpty)
                    result = new Rect(lastMove, fix);
                else
                    result = new Rect(lastMove, size);
            }

            return result;
        }

        /// <summary>
        /// Applies one drag step of any handle: builds the new crop rectangle in MaskCanvas
        /// coordinates, keeps it inside the image and at least 50 units on the dragged axis, then
        /// stores and lays it out and reports it.
        /// </summary>
        private void CropThumbDragDelta(object sender, DragDeltaEventArgs e)
        {
            Rect newPosition;
            Preset effect = CropPhoto.CreatePreset();

            // Top-left corner: the bottom-right corner stays fixed.
            if (sender == thumb1)
            {
                Point rb = this.smallRect.Rect.BottomRight;
                Point lt = this.smallRect.Rect.TopLeft;
                Point pt = new Point(lt.X + e.HorizontalChange, lt.Y + e.VerticalChange);
                // If an axis would leave the box shorter than 50, that axis keeps its old position
                // while the other can still move.
                if (pt.X + 50 > rb.X)
                    pt.X = lt.X;
                if (pt.Y + 50 > rb.Y)
                    pt.Y = lt.Y;

                newPosition = GetMoveRect(lt, pt, Size.Empty, rb);

                // Under a ratio, GetRatioSize only shrinks, so the left and top move inward by the
                // shrink to keep the bottom-right corner fixed.
                if (effect.RatioStatus != RatioType.Rfree)
                {
                    Size size = GetRatioSize(newPosition.Size, effect.Ratio);
                    newPosition = new Rect(newPosition.Left - (size.Width - newPosition.Width), newPosition.Top - (size.Height - newPosition.Height), size.Width, size.Height);
                }
            }
            else if (sender == thumb2)
            {
                // Top-right corner: the bottom-left corner stays fixed, so only the top shifts for
                // the ratio.
                Point lb = this.smallRect.Rect.BottomLeft;
                Point rt = this.smallRect.Rect.TopRight;
                Point pt = new Point(rt.X + e.HorizontalChange, rt.Y + e.VerticalChange);
                if (lb.X + 50 > pt.X)
                    pt.X = rt.X;
                if (pt.Y + 50 > lb.Y)
                    pt.Y = rt.Y;

                newPosition = GetMoveRect(rt, pt, Size.Empty, lb);

                if (effect.RatioStatus != RatioType.Rfree)
                {
                    Size size = GetRatioSize(newPosition.Size, effect.Ratio);
                    newPosition = new Rect(newPosition.Left, newPosition.Top - (size.Height - newPosition.Height), size.Width, size.Height);
                }
            }
            else if (sender == thumb3)
            {
                Point rt = this.smallRect.Rect.TopRight;
                Point lb = this.smallRect.Rect.BottomLeft;
                Point pt = new Point(lb.X + e.HorizontalChange, lb.Y + e.VerticalChange);
                if (pt.X + 50 > rt.X)
                    pt.X = lb.X;
                if (rt.Y + 50 > pt.Y)
                    pt.Y = lb.Y;

                newPosition = GetMoveRect(lb, pt, Size.Empty, rt);

                if (effect.RatioStatus != RatioType.Rfree)
                {
                    Size size = GetRatioSize(newPosition.Size, effect.Ratio);
                    // Bottom-left corner: the top-right corner stays fixed, so only the left
                    // shifts for the ratio.
                    newPosition = new Rect(newPosition.Left - (size.Width - newPosition.Width), newPosition.Top, size.Width, size.Height);
                }
            }
            else if (sender == thumb4)
            {
                Point lt = this.smallRect.Rect.TopLeft;
                Point rb = this.smallRect.Rect.BottomRight;
                Point pt = new Point(rb.X + e.HorizontalChange, rb.Y + e.VerticalChange);
                if (lt.X + 50 > pt.X)
                    pt.X = rb.X;
                if (lt.Y + 50 > pt.Y)
                    pt.Y = rb.Y;

                newPosition = GetMoveRect(rb, pt, Size.Empty, lt);

                if (effect.RatioStatus != RatioType.Rfree)
                {
                    Size size = GetRatioSize(newPosition.Size, effect.Ratio);
                    // Bottom-right corner: the top-left corner stays fixed, so the ratio size
                    // applies in place.
                    newPosition = new Rect(newPosition.Left, newPosition.Top, size.Width, size.Height);
                }
            }
            else if (sender == thumb12)
            {
                // Top edge: the bottom stays fixed and the top moves with the drag.
                double x = this.smallRect.Rect.Left;
                double width = this.smallRect.Rect.Width;
                // dy is the step back against the drag; the start values are offset by minus dy so
                // the loop's first pass lands exactly on the target. E.g. top 100, height 200 and
                // a drag of -20 gives 79.75 and 220.25, then 80 and 220 in the first pass, then
                // 80.25 and 219.75 if that fails.
                double dy = e.VerticalChange > 0 ? -0.25 : 0.25;
                double y, height;
                if (this.smallRect.Rect.Height - e.VerticalChange >= 50)
                {
                    y = this.smallRect.Rect.Top + e.VerticalChange - dy;
                    height = this.smallRect.Rect.Height - e.VerticalChange + dy;
                }
                else
                {
                    // A drag that would leave less than 50 snaps the top so the height is exactly
                    // 50.
                    y = this.smallRect.Rect.Top + (this.smallRect.Rect.Height - 50) - dy;
                    height = 50 + dy;
                }
                // The edge steps back 0.25 at a time until the rectangle fits inside the image.
                do
                {
                    y += dy; height -= dy;
                    if (effect.RatioStatus != RatioType.Rfree)
                    {
                        // Under a ratio the current aspect is kept and the width grows or shrinks
                        // evenly about the box's centre line.
                        width = (this.smallRect.Rect.Width / this.smallRect.Rect.Height) * height;
                        x = this.smallRect.Rect.Left - (width - this.smallRect.Rect.Width) / 2;
                    }
                    newPosition = new Rect(x, y, width, height);
                }
                while (!InCropViewport(newPosition));
            }
            else if (sender == thumb34)
            {
                // Bottom edge: the top stays fixed and only the height changes.
                double x = this.smallRect.Rect.Left;
                double width = this.smallRect.Rect.Width;
                Rect r = this.smallRect.Rect;
                double y = r.Top;
                // dy has the drag's sign; the start height is offset by plus dy so the first pass
                // gives the exact target, and each later pass pulls the bottom back 0.25.
                double dy = e.VerticalChange > 0 ? 0.25 : -0.25;
                double height;
                r = this.smallRect.Rect;
                // Heights below 50 snap to 50.
                if (r.Height + e.VerticalChange >= 50)
                {
                    r = this.smallRect.Rect;
                    height = r.Height + e.VerticalChange + dy;
                }
                else
                    height = 50 + dy;
                // Under a ratio the width follows the current aspect and stays centred on the old
                // box.
                do
                {
                    height -= dy;
                    if (effect.RatioStatus != RatioType.Rfree)
                    {
                        r = this.smallRect.Rect;
                        width = r.Width / r.Height * height;
                        r = this.smallRect.Rect;
                        x = r.Left - (width - r.Width) / 2;
                    }
                    newPosition = new Rect(x, y, width, height);
                }
                while (!InCropViewport(newPosition));
            }
            else if (sender == thumb13)
            {
                Rect r = this.smallRect.Rect;
                double y = r.Top;
                r = this.smallRect.Rect;
                double height = r.Height;
                // Left edge: mirrors the top edge horizontally; the right side stays fixed, the
                // minimum width is 50 and each retry moves the left side back 0.25.
                double dx = e.HorizontalChange > 0 ? -0.25 : 0.25;
                double x, width;
                r = this.smallRect.Rect;
                if (r.Width - e.HorizontalChange >= 50)
                {
                    r = this.smallRect.Rect;
                    x = r.Left + e.HorizontalChange - dx;
                    r = this.smallRect.Rect;
                    width = r.Width - e.HorizontalChange + dx;
                }
                else
                {
                    r = this.smallRect.Rect;
                    x = r.Left + (r.Width - 50) - dx;
                    width = 50 + dx;
                }
                do
                {
                    x += dx; width -= dx;
                    if (effect.RatioStatus != RatioType.Rfree)
                    {
                        r = this.smallRect.Rect;
                        // Under a ratio the height follows the current aspect and stays centred
                        // vertically on the old box.
                        height = r.Height / r.Width * width;
                        r = this.smallRect.Rect;
                        y = r.Top - (height - r.Height) / 2;
                    }
                    newPosition = new Rect(x, y, width, height);
                }
                while (!InCropViewport(newPosition));
            }
            else if (sender == thumb24)
            {
                // Right edge: mirrors the bottom edge horizontally; the left side stays fixed and
                // each retry pulls the width back 0.25.
                Rect r = this.smallRect.Rect;
                double y = r.Top;
                r = this.smallRect.Rect;
                double height = r.Height;
                r = this.smallRect.Rect;
                double x = r.Left;
                double dx = e.HorizontalChange > 0 ? 0.25 : -0.25;
                double width;
                r = this.smallRect.Rect;
                if (r.Width + e.HorizontalChange >= 50)
                {
                    r = this.smallRect.Rect;
                    width = r.Width + e.HorizontalChange + dx;
                }
                else
                    width = 50 + dx;
                do
                {
                    width -= dx;
                    if (effect.RatioStatus != RatioType.Rfree)
                    {
                        r = this.smallRect.Rect;
                        height = r.Height / r.Width * width;
                        r = this.smallRect.Rect;
                        y = r.Top - (height - r.Height) / 2;
                    }
                    newPosition = new Rect(x, y, width, height);
                }
                while (!InCropViewport(newPosition));
            }
            else
            {
                // thumb1234 moves the whole box; the size is kept and GetMoveRect does not use fix
                // when a size is given.
                Rect r = this.smallRect.Rect;
                Point lt = r.TopLeft;
                r = this.smallRect.Rect;
                Point pt = new Point(lt.X + e.HorizontalChange, lt.Y + e.VerticalChange);

                r = this.smallRect.Rect;
                newPosition = GetMoveRect(lt, pt, r.Size, new Point(0, 0));
            }

            // Stores the rectangle as fractions of the viewport, lays out the mask and handles,
            // then reports the new crop.
            this.SetCropParameter(newPosition);
            this.SetInner();

            this.CropEventHandler(new ActCrop(CropX, CropY, CropW, CropH));
        }

        /// <summary>
        /// Shrinks a size to the ratio or its inverse, whichever is closer to the current shape.
        /// E.g. 300x200 with ratio 0.75: sr 1.5 is closer to 1.333 than to 0.75, and since 1.5
        /// exceeds 1.333 the result is 266.67x200. Neither side ever grows.
        /// </summary>
        public static Size GetRatioSize(Size size, double ratio)
        {
            double inverse = 1 / ratio;
            double sr = size.Width / size.Height;
            double diff = Math.Abs(sr - ratio);
            double inverseDiff = Math.Abs(sr - inverse);
            // Picking the closer of ratio and inverse lets the box take the ratio in either
            // landscape or portrait orientation.
            double ratio2 = diff < inverseDiff ? ratio : inverse;
            // The side that is too long is cut: a shape wider than the ratio loses width,
            // otherwise it loses height.
            if (sr > ratio2)
                return new Size(size.Height * ratio2, size.Height);
            else
                return new Size(size.Width, size.Width / ratio2);
        }

        /// <summary>
        /// Half-open test against the viewport, so a point at exactly Width or Height counts as
        /// outside.
        /// </summary>
        private bool inBound(Point p)
        {
            return p.X >= 0 && p.X < Width && p.Y >= 0 && p.Y < Height;
        }

        /// <summary>
        /// Same test with the viewport grown by margin on every side; used for the 15-unit grab
        /// band around the image.
        /// </summary>
        private bool inBound(Point p, double margin)
        {
            return p.X >= -margin && p.X < Width + margin && p.Y >= -margin && p.Y < Height + margin;
        }

        /// <summary>
        /// Replaces the crop with the largest box that fits the rotated image. It is a full frame
        /// when free and unrotated, a swapped-size centred box at exactly 90 or -90 free, and
        /// otherwise a centred box grown to fit the required ratio.
        /// </summary>
        public void SetMaxBound()
        {
            Preset effect = CropPhoto.CreatePreset();
            // Free ratio with no rotation: the whole viewport, 0,0 to 1,1.
            if (effect.RatioStatus == RatioType.Rfree && effect.Rotate == 0)
            {
                CropX = 0;
                CropY = 0;
                CropW = 1;
                CropH = 1;
            }
            else
            {
                // At exactly 90 or -90 degrees the crop is the rotated image's box in unrotated
                // fractions. E.g. 6000x4000 gives CropX 0.1667, CropY -0.25, CropW 0.6667, CropH
                // 1.5; SetInner hides the mask for this exact W and H.
                if (effect.RatioStatus == RatioType.Rfree && (effect.Rotate == 90 || effect.Rotate == -90))
                {
                    var width = CropPhoto.Info.Width;
                    var height = CropPhoto.Info.Height;
                    CropX = (width / 2.0 - height / 2.0) / width;
                    CropY = (height / 2.0 - width / 2.0) / height;
                    CropW = (double)height / width;
                    CropH = (double)width / height;
                    return;
                }
                double r;
                // Free ratio at other angles keeps the photo's own aspect; a custom ratio is
                // RatioCustomA over RatioCustomB; other kinds use the preset's Ratio.
                switch (effect.RatioStatus)
                {
                    case RatioType.Rfree:
                        r = (double)CropPhoto.Info.Width / CropPhoto.Info.Height;
                        break;
                    case RatioType.Rcustom:
                        r = effect.RatioCustomA / effect.RatioCustomB;
                        break;
                    default:
                        r = effect.Ratio;
                        break;
                }
                Rect bound;
                double actW, actH;
                // For a quarter-turn base angle the screen width and height trade places.
                if (Tool.GetBaseAngle(effect.Rotate) == 90 || Tool.GetBaseAngle(effect.Rotate) == -90)
                {
                    actW = this.Height;
                    actH = this.Width;
                }
                else
                {
                    actW = this.Width;
                    actH = this.Height;
                }
                double s;
                // s is the box's height over its width, chosen so the box is landscape when the
                // area is. E.g. a landscape area with r 1.5 gives s 0.667, and with r 0.75 gives s
                // 0.75; both yield a box wider than tall.
                if ((actW > actH) == (r > 1))
                    s = 1 / r;
                else
                    s = r;

                // Growth starts from a 1x1 box at the viewport centre, which is kept if no larger
                // box fits.
                double cx = this.Width / 2, cy = this.Height / 2;
                bound = new Rect(cx, cy, 1, 1);

                // The box widens by 0.5 per step, 0.25 each side, centred on the viewport, up to
                // half the larger side; the last size that still fits is kept.
                for (double t = 0; t < Math.Max(this.Width, this.Height) / 2; t += 0.25)
                {
                    double x = cx - t, y = cy - t * s;
                    Rect rect = new Rect(x, y, t * 2, t * 2 * s);

                    if (!InCropViewport(rect))
                        break;

                    bound = rect;
                }
                SetCropParameter(bound);
            }
        }

        /// <summary>
        /// Fades the rotate grid in or out over the given seconds with sine ease-in-out, and sets
        /// the final state when the fade ends.
        /// </summary>
        public void ViewGrid(bool isVisibleGrid, double seconds)
        {
            SineEase q = new SineEase();
            q.EasingMode = EasingMode.EaseInOut;
            q.Freeze();

            Duration duration = new Duration(TimeSpan.FromSeconds(seconds));
            // Only the target value is given, so the fade starts from the current animated
            // opacity.
            DoubleAnimation da0 = new DoubleAnimation(isVisibleGrid ? 1 : 0, duration);

            this.rotateGrid.Visibility = Visibility.Visible;
            da0.EasingFunction = q;
            // Compose layers a new fade over one still running; the counter lets the last fade to
            // finish remove the animation so the opacity set in Completed takes effect.
            this.viewGridAnimationCount++;
            da0.Completed += (sender, e) =>
            {
                if (isVisibleGrid)
                {
                    this.rotateGrid.Visibility = Visibility.Visible;
                    this.rotateGrid.Opacity = 1;
                }
                else
                {
                    this.rotateGrid.Visibility = Visibility.Collapsed;
                    this.rotateGrid.Opacity = 0;
                }
                // Completed can run for an earlier fade after a later one has started; the final
                // state it sets comes from its own isVisibleGrid.
                this.viewGridAnimationCount--;
                if (this.viewGridAnimationCount <= 0)
                    this.rotateGrid.BeginAnimation(OpacityProperty, null);
            };
            da0.Freeze();
            // rotateGrid is made visible before the fade so a fade-in can be seen; a fade-out
            // collapses it in Completed.
            this.rotateGrid.BeginAnimation(OpacityProperty, da0, HandoffBehavior.Compose);
        }

        /// <summary>
        /// Converts a crop box in viewport units to fractions. E.g. Width 600 and Left 60 give
        /// CropX 0.1.
        /// </summary>
        public void SetCropParameter(Rect cropRect)
        {
            this.CropX = cropRect.Left / this.Width;
            this.CropY = cropRect.Top / this.Height;
            this.CropW = cropRect.Width / this.Width;
            this.CropH = cropRect.Height / this.Height;
        }

        /// <summary>
        /// Same conversion as SetCropParameter, returned without changing the stored crop.
        /// </summary>
        public Rect GetCropParameter(Rect cropRect)
        {
            return new Rect(cropRect.Left / this.Width,
                                cropRect.Top / this.Height,
                                cropRect.Width / this.Width,
                                cropRect.Height / this.Height);
        }

        /// <summary>
        /// Lays out the mask, the rotate grid and the nine handles from the stored crop fractions;
        /// run after every crop change.
        /// </summary>
        public void SetInner()
        {
            Rect r = new Rect(CropX * this.Width, CropY * this.Height, CropW * this.Width, CropH * this.Height);
            // The mask is hidden when the crop is the full frame, or the swapped-size box that
            // SetMaxBound sets at 90 or -90 degrees.
            if ((CropW == 1 && CropH == 1) || (CropW == ((double)CropPhoto.Info.Height) / ((double)CropPhoto.Info.Width) && CropH == ((double)CropPhoto.Info.Width) / ((double)CropPhoto.Info.Height)))
                this.MaskCanvas.Visibility = Visibility.Collapsed;
            else
                this.MaskCanvas.Visibility = Visibility.Visible;
            Preset effect = CropPhoto.CreatePreset();
            // When the rotation is not a base angle, the image outline grows by Macro.Pixel1 on
            // every side, with Macro.Pixel2 added to each dimension.
            if (effect.Rotate == Tool.GetBaseAngle(effect.Rotate))
                bigRect.Rect = new Rect(0, 0, this.Width, this.Height);
            else
            {
                double pixel = Macro.Pixel1;
                bigRect.Rect = new Rect(-pixel, -pixel, this.Width + Macro.Pixel2, this.Height + Macro.Pixel2);
            }
            smallRect.Rect = r;
            // The rotate grid covers the crop box and is positioned in parent coordinates by
            // adding this control's margin.
            this.rotateGrid.Width = r.Width;
            this.rotateGrid.Height = r.Height;
            this.rotateGrid.Margin = new Thickness(this.Margin.Left + r.Left, this.Margin.Top + r.Top, 0, 0);

            // Offsetting by 15 centres each 30-unit corner handle on a crop corner; right and
            // bottom are the right and bottom crop edges minus 15.
            double l = r.Left - 15, t = r.Top - 15, right = l + r.Width, bottom = t + r.Height;
            this.thumb1.Margin = new Thickness(l, t, 0, 0);
            this.thumb2.Margin = new Thickness(right, t, 0, 0);
            this.thumb3.Margin = new Thickness(l, bottom, 0, 0);
            this.thumb4.Margin = new Thickness(right, bottom, 0, 0);

            // Edge handles start 30 past the corner handle's origin, that is 15 inside the crop
            // corner, and span between the corners.
            this.thumb12.Margin = new Thickness(l + 30, t, 0, 0);
            this.thumb34.Margin = new Thickness(l + 30, bottom, 0, 0);
            // Math.Abs keeps the handle size non-negative when the crop is narrower or shorter
            // than 30.
            this.thumb12.Width = this.thumb34.Width = this.thumb1234.Width = Math.Abs(r.Width - 30);

            this.thumb13.Margin = new Thickness(l, t + 30, 0, 0);
            this.thumb24.Margin = new Thickness(right, t + 30, 0, 0);
            this.thumb13.Height = this.thumb24.Height = this.thumb1234.Height = Math.Abs(r.Height - 30);

            // The move handle covers the crop interior inset by 15 on every side.
            this.thumb1234.Margin = new Thickness(l + 30, t + 30, 0, 0);
        }

        /// <summary>
        /// Pressing the left button either starts a rotate drag when the pointer is in the rotate
        /// band, or starts a new crop when it is within 15 units of the image.
        /// </summary>
        private void ParentGridMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Rotate start: records the point, captures the mouse on the parent and fades the grid
            // in over 0.1 seconds.
            if (this.dragRotateStatus > 0)
            {
                this.dragRotateStartPoint = e.GetPosition(this.MaskCanvas);
                (this.Parent as UIElement).CaptureMouse();
                ViewGrid(true, 0.1);
            }
            else
            {
                Point s = e.GetPosition(this);
                // A press in the band just outside the image is clamped onto its nearest pixel, so
                // a crop can start exactly on the edge.
                if (this.inBound(s, 15))
                {
                    if (this.inBound(s))
                        this.dragCropStartPoint = e.GetPosition(this.MaskCanvas);
                    else
                    {
                        // Clamped to 0 through Width-1 and Height-1 in the rotated frame, then
                        // moved into MaskCanvas coordinates like the other start points.
                        s.X = Math.Min(this.Width - 1, Math.Max(0, s.X));
                        s.Y = Math.Min(this.Height - 1, Math.Max(0, s.Y));
                        this.dragCropStartPoint = this.TranslatePoint(s, this.MaskCanvas);
                    }
                    (this.Parent as UIElement).CaptureMouse();
                    this.isDraggingCrop = true;
                }
            }
        }

        /// <summary>
        /// Ends a rotate drag by fading the grid out over 0.175 seconds, or ends a crop drag; in
        /// both cases mouse capture is released.
        /// </summary>
        private void ParentGridMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (this.dragRotateStatus > 0)
            {
                ViewGrid(false, 0.175);
                Mouse.Capture(null);
            }
            else
            {
                if (this.isDraggingCrop)
                {
                    Mouse.Capture(null);
                    this.isDraggingCrop = false;
                }
            }
        }

        /// <summary>
        /// With the button down, applies a rotate or crop drag; with it up, decides whether the
        /// pointer is in the rotate band and sets the cursor to match.
        /// </summary>
        private void ParentGridMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // The change along the band's axis turns the slider, with the sign chosen so
                // dragging clockwise around the image raises the value.
                if (this.dragRotateStatus > 0)
                {
                    var pt = e.GetPosition(this.MaskCanvas);
                    double value;
                    switch (this.dragRotateStatus)
                    {
                        case 1:
                            value = pt.X - this.dragRotateStartPoint.X;
                            break;
                        case 2:
                            value = pt.Y - this.dragRotateStartPoint.Y;
                            break;
                        case 3:
                            value = this.dragRotateStartPoint.X - pt.X;
                            break;
                        default:
                            value = this.dragRotateStartPoint.Y - pt.Y;
                            break;
                    }
                    // Ten units of drag turn the slider by one; the result is clamped to the
                    // slider's range.
                    double newvalue = this.RotateSlider.DoubleValue + value / 10;
                    double fixvalue = Math.Min(this.RotateSlider.Maximum, Math.Max(this.RotateSlider.Minimum, newvalue));
                    this.RotateSlider.SetValue(fixvalue, true);

                    // The start point moves to the current point, so each move adds only its own
                    // change.
                    this.dragRotateStartPoint = pt;
                }
                else if (this.isDraggingCrop)
                {
                    // A new crop box spans from the press point to the pointer, and is used only
                    // after both sides exceed the system's minimum drag distance.
                    Point p = e.GetPosition(this.MaskCanvas);
                    Rect r = new Rect(this.dragCropStartPoint, p);
                    if (r.Width > SystemParameters.MinimumHorizontalDragDistance && r.Height > SystemParameters.MinimumVerticalDragDistance)
                    {
                        // If the mask was hidden at full frame, it is shown and fades in from 0 to
                        // 0.8 over half a second.
                        if (this.MaskCanvas.Visibility != Visibility.Visible)
                        {
                            this.MaskCanvas.Visibility = Visibility.Visible;
                            DoubleAnimation da = new DoubleAnimation(0, 0.8, new Duration(TimeSpan.FromSeconds(0.5)));
                            da.EasingFunction = new SineEase();
                            da.Freeze();
                            this.MaskCanvas.BeginAnimation(OpacityProperty, da);
                        }
                        // The press point is the fixed corner, so the box can grow in any
                        // direction and is kept within the image.
                        Rect newPosition = this.GetMoveRect(this.dragCropStartPoint, p, System.Windows.Size.Empty, dragCropStartPoint);

                        Preset effect = CropPhoto.CreatePreset();
                        // Under a ratio the box shrinks toward the press point: the sides near the
                        // press point stay put and only the far sides move.
                        if (effect.RatioStatus != RatioType.Rfree)
                        {
                            Size size = GetRatioSize(newPosition.Size, effect.Ratio);
                            newPosition = new Rect(p.X > dragCropStartPoint.X ? newPosition.Left : newPosition.Left - (size.Width - newPosition.Width), p.Y > dragCropStartPoint.Y ? newPosition.Top : newPosition.Top - (size.Height - newPosition.Height), size.Width, size.Height);
                        }

                        SetCropParameter(newPosition);
                        SetInner();

                        this.CropEventHandler(new ActCrop(CropX, CropY, CropW, CropH));
                    }
                }
            }
            else
            {
                // The rotate band is outside the 15-unit grab margin of the image but inside the
                // layout slot less 10 on each side.
                Rect enableRect = LayoutInformation.GetLayoutSlot(this);
                enableRect = new Rect(enableRect.Left + 10, enableRect.Top + 10, enableRect.Width - 20, enableRect.Height - 20);

                // Pointer direction from the image centre in MaskCanvas coordinates, which do not
                // rotate.
                if (!this.inBound(e.GetPosition(this), 15) && enableRect.Contains(e.GetPosition(this.Parent as IInputElement)))
                {
                    Point p = e.GetPosition(this.MaskCanvas);
                    // The angle is built from Atan and the signs of x and y, with y pointing down:
                    // upper left gives 0 to 90, the right side 90 to 270, lower left 270 to 360.
                    double x = p.X - this.Width / 2, y = p.Y - this.Height / 2;
                    double degrees = Math.Atan(y / x);
                    degrees = degrees * 180 / Math.PI;
                    if (x < 0)
                    {
                        if (y > 0)
                            degrees = 360 + degrees;
                    }
                    else
                        degrees = 180 + degrees;

                    // Above the image is 45 to 135, status 1 with a horizontal cursor; right is
                    // 135 to 225, status 2; below is 225 to 315, status 3; left, status 4. E.g. a
                    // point straight right of centre gives 180, which is status 2.
                    if (degrees > 45 && degrees <= 135)
                    {
                        this.dragRotateStatus = 1;
                        (this.Parent as FrameworkElement).Cursor = Cursors.SizeWE;
                    }
                    else if (degrees > 135 && degrees <= 225)
                    {
                        this.dragRotateStatus = 2;
                        (this.Parent as FrameworkElement).Cursor = Cursors.SizeNS;
                    }
                    else if (degrees > 225 && degrees <= 315)
                    {
                        this.dragRotateStatus = 3;
                        (this.Parent as FrameworkElement).Cursor = Cursors.SizeWE;
                    }
                    else
                    {
                        this.dragRotateStatus = 4;
                        (this.Parent as FrameworkElement).Cursor = Cursors.SizeNS;
                    }
                }
                else
                {
                    // Outside the band no rotate drag can start and the parent cursor is cleared.
                    this.dragRotateStatus = 0;
                    (this.Parent as FrameworkElement).Cursor = null;
                }
            }
        }

        public void Dispose()
        {
            // The render thread wakes, sees the flag and disposes the event itself, so no wait in
            // it meets a disposed event.
            if (disposed) return;
            disposed = true;
            this.UpdateEvent.Set();
        }
    }
}

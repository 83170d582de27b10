/*
 * Builds one export tile from a Thumbnail: the photo's stored thumbnail image, followed by a badge
 * row whose marks depend on the photo's ConfigInfo.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace Zalvovex.Core
{
    /// <summary>
    /// Export list tile: the photo thumbnail, with a badge row below that shows edit and rating
    /// marks and whose visibility follows VisibilitySource.RateBind.
    /// </summary>
    public class ExportThumb : StackPanel
    {
        /// <summary>
        /// The Thumbnail this tile was built from.
        /// </summary>
        public Thumbnail SourceThumb { get; set; }
        public ExportThumb(Thumbnail thumb)
        {
            SourceThumb = thumb;
            this.Width = Macro.ThumbnailWidth;
            this.Margin = Macro.ThumbnailMargin;
            this.VerticalAlignment = VerticalAlignment.Center;
            ExactImage image = new ExactImage(thumb.Photo.Info.Thumbnail);
            this.Children.Add(image);

            DockPanel dockPanel = new DockPanel();
            dockPanel.Margin = new Thickness(0, 6, 0, 0);
            // With LastChildFill off, the last badge keeps its own size instead of stretching, so
            // each mark stays at its docked edge.
            dockPanel.LastChildFill = false;
            dockPanel.SetBinding(VisibilityProperty, VisibilitySource.RateBind);
            this.Children.Add(dockPanel);
            // Edited photos get a mark on the right.
            if (thumb.Photo.ConfigInfo.IsEdited)
            {
                OpacityImage oi = new OpacityImage();
                // The fill follows the ButtonBackround resource, while the mask brush gives the
                // mark its shape.
                oi.SetResourceReference(Shape.FillProperty, "ButtonBackround");
                oi.OpacityMaskBrush = "EditedBrush";
                oi.HorizontalAlignment = HorizontalAlignment.Right;
                DockPanel.SetDock(oi, Dock.Right);
                dockPanel.Children.Add(oi);
            }
            // A nonzero RA adds a mark on the left: a negative RA picks RejectBrush, and a
            // positive RA picks a numbered brush, so RA 3 uses RateBrush3.
            if (thumb.Photo.ConfigInfo.RA != 0)
            {
                OpacityImage oi = new OpacityImage();
                oi.SetResourceReference(Shape.FillProperty, "ButtonBackround");
                oi.HorizontalAlignment = HorizontalAlignment.Left;
                DockPanel.SetDock(oi, Dock.Left);
                dockPanel.Children.Add(oi);
                if (thumb.Photo.ConfigInfo.RA < 0)
                    oi.OpacityMaskBrush = "RejectBrush";
                else
                    oi.OpacityMaskBrush = "RateBrush" + thumb.Photo.ConfigInfo.RA;
            }
        }
    }
}

/*
 * Draws a bitmap at its physical pixel size converted to logical units, with the element's height
 * following the bitmap.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Zalvovex.Core
{
    public class DropShadowTrack : FrameworkElement
    {
        private BitmapSource _Source;
        public BitmapSource Source
        {
            get
            {
                return _Source;
            }
            set
            {
                _Source = value;
                // Setting `Height` makes layout reserve exactly the bitmap's height; a null source
                // keeps the previous height.
                if (_Source != null)
                    Height = Tool.GetLogicSize(_Source.PixelHeight);
                InvalidateVisual();
            }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // The width is derived from the pixel width, not from the element's layout width.
            if (_Source != null)
                drawingContext.DrawImage(_Source, new Rect(0, 0, Tool.GetLogicSize(Source.PixelWidth), Height));
        }
    }
}

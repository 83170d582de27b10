/*
 * A framework element that draws its D3DImage over its explicit Width and Height; nothing is drawn
 * while Width is unset or not positive.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace Zalvovex {
    public class FullViewport : FrameworkElement {
        public D3DImage Img {
            get; set;
        }


        public FullViewport() {
            Img = new D3DImage();
        }


        protected override void OnRender(DrawingContext drawingContext) {
            if (Width > 0) {
                drawingContext.DrawImage(Img, new Rect(0, 0, Width, Height));
            }
        }
    }
}

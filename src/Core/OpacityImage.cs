/*
 * A rectangle-shaped element whose opacity mask comes from a named application resource. When that
 * resource is a VisualBrush over an ExactImage, the element takes its size from the image's pixel
 * dimensions.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Zalvovex.Core
{
	public class OpacityImage : Shape
	{
		/// <summary>Gets a value that represents the Geometry of the Shape.</summary>
		protected override Geometry DefiningGeometry
		{
			get
			{
				return new RectangleGeometry(new Rect(0, 0, Width, Height));
			}
		}
		private string _OpacityMaskBrush;
		public string OpacityMaskBrush
		{
			get { return _OpacityMaskBrush; }
			set
			{
				_OpacityMaskBrush = value;
				// The mask stays linked to the resource key, so a later change to the resource is
				// picked up. The lookup below is used only to size the element.
				SetResourceReference(OpacityMaskProperty, _OpacityMaskBrush);

				// FindResource throws when the key is not found, so the name must exist in
				// application resources.
				VisualBrush visualBrush = Application.Current.FindResource(_OpacityMaskBrush) as VisualBrush;
				if (visualBrush != null)
				{
					ExactImage image = visualBrush.Visual as ExactImage;
					if (image != null)
					{
						Width = Tool.GetLogicSize(image.PixelWidth);
						Height = Tool.GetLogicSize(image.PixelHeight);
					}
				}
			}
		}

		public OpacityImage()
		{
			SnapsToDevicePixels = UseLayoutRounding = true;
		}
	}
}

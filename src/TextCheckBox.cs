/*
 * A check box with a text label, built from a Grid: a canvas box with a tick in column 0, and a
 * TextBlock in column 1. The border and the tick are each drawn twice, a shadow copy and a light
 * copy offset by one pixel, with colors taken from resources. Left clicks toggle IsChecked, which
 * shows or hides the tick and raises the bubbling CheckedChange event. The label is recreated
 * whenever Content is set, and it picks up the font, weight and enabled style that were stored
 * before it existed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

using Zalvovex.Core;

namespace Zalvovex
{
	public class TextCheckBox : Grid
	{
		#region IsChecked
		/// <summary>
		/// Created in the constructor; the IsChecked setter only toggles their visibility.
		/// </summary>
		Polyline iconShadow;
		Polyline iconLight;
		/// <summary>CheckedChange routed event</summary>
		private static readonly RoutedEvent CheckedChangeEvent = EventManager.RegisterRoutedEvent("CheckedChange", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TextCheckBox));
		/// <summary>
		/// Backed by a routed event, so a parent element can also handle it as it bubbles up.
		/// </summary>
		public event RoutedEventHandler CheckedChange
		{
			add { AddHandler(CheckedChangeEvent, value); }
			remove { RemoveHandler(CheckedChangeEvent, value); }
		}

		private bool _IsChecked = false;
		public bool IsChecked
		{
			get { return _IsChecked; }
			set
			{
				// Setting the current value again neither changes the tick nor raises
				// CheckedChange.
				if (_IsChecked != value)
				{
					_IsChecked = value;
					if (_IsChecked)
					{ // true
						iconShadow.Visibility = iconLight.Visibility = Visibility.Visible;
					}
					else
					{ // false
						iconShadow.Visibility = iconLight.Visibility = Visibility.Collapsed;
					}
					// Raised after the tick visibility is updated, so handlers see the new state.
					RaiseEvent(new RoutedEventArgs(CheckedChangeEvent, this));
				}
			}
		}
		#endregion

		#region Content
		private string _Content;
		public string Content
		{
			get { return _Content; }
			set
			{
				_Content = value;
				// The label of an earlier Content is taken out, so only one label is in column 1.
				if (viewTextBlock != null) Children.Remove(viewTextBlock);
				viewTextBlock = new TextBlock();
				// A resource key is bound dynamically, so the text follows later changes to the
				// resource. Any other string is shown literally.
				if (Application.Current.Resources.Contains(_Content))
				{
					viewTextBlock.SetResourceReference(TextBlock.TextProperty, _Content);
				}
				else
				{
					viewTextBlock.Text = _Content;
				}
				if (FontName != null) viewTextBlock.FontFamily = FontName;
				// Weight and the disabled italic may have been set before the label existed.
				viewTextBlock.FontWeight = _TextWeight;
				viewTextBlock.FontStyle = IsEnabled ? FontStyles.Normal : FontStyles.Italic;
				viewTextBlock.HorizontalAlignment = HorizontalAlignment.Left;
				viewTextBlock.VerticalAlignment = VerticalAlignment.Center;
				viewTextBlock.Margin = new Thickness(6, 0, 0, 0);
				SetColumn(viewTextBlock, 1);
				Children.Add(viewTextBlock);
			}
		}
		#endregion
		/// <summary>
		/// Null until Content is first set, so the FontName, TextWeight and IsEnabledChanged
		/// handlers each check it first.
		/// </summary>
		TextBlock viewTextBlock;

		public TextCheckBox()
		{
			// Both columns size to their content: the box is in column 0 and the label in column
			// 1.
			ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
			ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
			SetResourceReference(BackgroundProperty, "GridColor");
			HorizontalAlignment = HorizontalAlignment.Left;
			VerticalAlignment = VerticalAlignment.Center;

			IsEnabledChanged += delegate
			{
				// A disabled box is drawn at 0.625 opacity, with its label in italics.
				Opacity = IsEnabled ? 1 : 0.625;
				if (viewTextBlock != null)
					viewTextBlock.FontStyle = IsEnabled ? FontStyles.Normal : FontStyles.Italic;
			};

			MouseLeftButtonDown += delegate
			{
				// A left click that reaches the grid, on the box or on the label, flips the state.
				IsChecked = !IsChecked;
			};

			Canvas checkBox = new Canvas();
			checkBox.UseLayoutRounding = checkBox.SnapsToDevicePixels = true;
			Children.Add(checkBox);

			Rectangle shadow = new Rectangle();
			Rectangle light = new Rectangle();
			// The light rectangle sits one pixel right and one pixel down from the shadow
			// rectangle, so the two strokes together form the border.
			Canvas.SetLeft(light, Macro.Pixel1);
			Canvas.SetTop(light, Macro.Pixel1);
			checkBox.Children.Add(shadow);
			checkBox.Children.Add(light);

			shadow.SetResourceReference(Shape.StrokeProperty, "TextCheckBoxShadow");
			light.SetResourceReference(Shape.StrokeProperty, "TextCheckBoxLight");
			shadow.RadiusX = shadow.RadiusY = light.RadiusX = light.RadiusY = 2;
			shadow.Width = shadow.Height = light.Width = light.Height = Tool.GetNearestLogicSize(16);
			// The canvas is one pixel larger than a rectangle, to make room for that offset.
			checkBox.Width = checkBox.Height = shadow.Width + Macro.Pixel1;
			shadow.StrokeThickness = light.StrokeThickness = Macro.Pixel2;

			// 畫勾
			iconShadow = new Polyline();
			// The light tick repeats the shadow points one pixel lower; its last point is also one
			// pixel further right.
			iconLight = new Polyline();
			Children.Add(iconShadow);
			Children.Add(iconLight);
			iconShadow.StrokeStartLineCap = iconLight.StrokeStartLineCap = PenLineCap.Round;
			iconShadow.StrokeLineJoin = iconLight.StrokeLineJoin = PenLineJoin.Round;
			iconShadow.StrokeEndLineCap = iconLight.StrokeEndLineCap = PenLineCap.Round;
			iconShadow.Points.Add(new Point(Tool.GetNearestLogicSize(5), Tool.GetNearestLogicSize(9)));
			iconShadow.Points.Add(new Point(Tool.GetNearestLogicSize(8), Tool.GetNearestLogicSize(12)));
			iconShadow.Points.Add(new Point(Tool.GetNearestLogicSize(12), Tool.GetNearestLogicSize(4)));
			iconLight.Points.Add(new Point(iconShadow.Points[0].X, iconShadow.Points[0].Y + Macro.Pixel1));
			iconLight.Points.Add(new Point(iconShadow.Points[1].X, iconShadow.Points[1].Y + Macro.Pixel1));
			iconLight.Points.Add(new Point(iconShadow.Points[2].X + Macro.Pixel1, iconShadow.Points[2].Y + Macro.Pixel1));
			iconShadow.StrokeThickness = iconLight.StrokeThickness = shadow.StrokeThickness;
			iconShadow.SetResourceReference(Shape.StrokeProperty, "TextCheckBoxIconShadow");
			iconLight.SetResourceReference(Shape.StrokeProperty, "TextCheckBoxIconLight");
			// Hidden at first, to match the unchecked default of _IsChecked.
			iconShadow.Visibility = iconLight.Visibility = Visibility.Collapsed;
		}

		public FontFamily FontName
		{
			// Null means the label keeps the font it inherits.
			get { return _FontName; }
			set
			{
				_FontName = value;
				if (viewTextBlock != null) viewTextBlock.FontFamily = FontName;
			}
		}
		private FontFamily _FontName;

		public FontWeight TextWeight
		{
			get { return _TextWeight; }
			set
			{
				// Stored even before a label exists; Content applies the stored weight when it
				// creates the label.
				_TextWeight = value;
				if (viewTextBlock != null) viewTextBlock.FontWeight = _TextWeight;
			}
		}
		private FontWeight _TextWeight;
	}
}

/*
 * Draws a group box frame as a DockPanel holding two grids. The top grid holds the header in an
 * auto column beside a horizontal line. The bottom grid holds a vertical line in an auto column
 * beside the content. Each line is a shadow rectangle with a light rectangle offset one pixel to
 * the right and down. All four rectangles stay hidden until Header is given a non-null value.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Zalvovex
{
    public class LineGroupBox : DockPanel
    {
        private Grid topGrid, bottomGrid;
        private Rectangle topShadow, topLight, bottomShadow, bottomLight;
        private object _Header;
        private FrameworkElement _Content;
        public LineGroupBox()
        {
            VerticalAlignment = VerticalAlignment.Stretch;
            HorizontalAlignment = HorizontalAlignment.Stretch;

            // bottomGrid is added last, so it fills the space left under topGrid.
            LastChildFill = true;

            topGrid = new Grid();
            // Column 0 sizes to the header and column 1 takes the rest, so the line runs from the
            // header to the right edge.
            topGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Auto) });
            topGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });

            DockPanel.SetDock(topGrid, Dock.Top);
            Children.Add(topGrid);

            bottomGrid = new Grid();
            bottomGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Auto) });
            bottomGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });

            DockPanel.SetDock(bottomGrid, Dock.Bottom);
            Children.Add(bottomGrid);

            // The 12 left margin leaves a gap after the header; the light copy below is shifted
            // one more pixel each way, which gives the line its etched look.
            topShadow = new Rectangle()
            {
                Height = 2,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(12, 0, 0, 0),
                SnapsToDevicePixels = true,
                UseLayoutRounding = true,
                Visibility = Visibility.Hidden
            };
            topShadow.SetResourceReference(Rectangle.FillProperty, "GroupBoxHorShadow");
            Grid.SetColumn(topShadow, 1);
            topGrid.Children.Add(topShadow);

            topLight = new Rectangle()
            {
                Height = 2,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                SnapsToDevicePixels = true,
                UseLayoutRounding = true,
                Margin = new Thickness(13, 1, 0, 0),
                Visibility = Visibility.Hidden
            };
            topLight.SetResourceReference(Rectangle.FillProperty, "GroupBoxHorLight");
            Grid.SetColumn(topLight, 1);
            topGrid.Children.Add(topLight);

            // This invisible one-character text gives column 0 of the bottom grid its width, so
            // the vertical line is centred within the width of one character.
            TextBlock textBlock = new TextBlock() { Foreground = Brushes.Transparent };
            textBlock.SetResourceReference(TextBlock.TextProperty, "OneChar");
            bottomGrid.Children.Add(textBlock);

            bottomShadow = new Rectangle()
            {
                Width = 2,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 8, 0, 0),
                SnapsToDevicePixels = true,
                UseLayoutRounding = true,
                Visibility = Visibility.Hidden
            };
            bottomShadow.SetResourceReference(Rectangle.FillProperty, "GroupBoxVerShadow");
            Grid.SetColumn(bottomShadow, 0);
            bottomGrid.Children.Add(bottomShadow);

            bottomLight = new Rectangle()
            {
                Width = 2,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(1, 9, 0, 0),
                SnapsToDevicePixels = true,
                UseLayoutRounding = true,
                Visibility = Visibility.Hidden
            };
            bottomLight.SetResourceReference(Rectangle.FillProperty, "GroupBoxVerLight");
            // No column is set, so this rectangle takes the default column 0 beside bottomShadow.
            bottomGrid.Children.Add(bottomLight);
        }

        public object Header
        {
            get { return _Header; }
            set
            {
                _Header = value;
                // A string header is used as a resource key and shown as faded italic text; any
                // other UIElement is added as it is, and other objects are only stored.
                if (_Header is string)
                {
                    TextBlock textBlock = new TextBlock()
                    {
                        Opacity = 0.5,
                        FontStyle = FontStyles.Italic
                    };
                    textBlock.SetResourceReference(TextBlock.TextProperty, _Header);
                    topGrid.Children.Add(textBlock);
                }
                else if (_Header is UIElement)
                    topGrid.Children.Add(_Header as UIElement);

                // Any non-null header shows all four lines, even one that is neither a string nor
                // a UIElement.
                topShadow.Visibility = topLight.Visibility = bottomShadow.Visibility = bottomLight.Visibility = _Header == null ? Visibility.Hidden : Visibility.Visible;
            }
        }

        public FrameworkElement Content
        {
            get { return _Content; }
            set
            {
                // The old content is taken out first, so null clears the panel.
                if (_Content != null)
                    bottomGrid.Children.Remove(_Content);
                _Content = value;
                if (_Content == null)
                    return;
                // A WrapPanel gets a top margin of 20; other content is indented by 10 and lowered
                // by 8.
                _Content.Margin = _Content is WrapPanel ? new Thickness(0, 20, 0, 0) : new Thickness(10, 8, 0, 0);
                // Column 1 places the content beside the vertical line.
                Grid.SetColumn(_Content, 1);
                bottomGrid.Children.Add(_Content);
            }
        }
    }
}

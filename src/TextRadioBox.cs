/*
 * Draws a radio button as a Grid, with a ring in column 0 and its label in column 1, and keeps at
 * most one checked among sibling TextRadioBoxes in the same Panel. A click checks the box; the
 * IsChecked setter swaps the ring visuals, unchecks siblings, makes the text bold if IsAutoBold is
 * set and raises the bubbling Checked event. Content builds the label, and IsBold sets its weight
 * whichever of the two is set first.
 */
using Zalvovex.Core;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;

namespace Zalvovex
{
    public class TextRadioBox : Grid
    {
        private Ellipse shadow, light, check;
        private bool _IsChecked;
        private string _Content;
        private TextBlock viewTextBlock; 
        private bool _IsBold;
        public bool IsAutoBold { get; set; }

        /// <summary>
        /// Raised on every change of IsChecked, both to true and to false, so a handler must read
        /// IsChecked to tell which.
        /// </summary>
        private static readonly RoutedEvent CheckedEvent= EventManager.RegisterRoutedEvent("Checked", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TextRadioBox));
        public event RoutedEventHandler Checked {
            add { AddHandler(CheckedEvent, value); }
            remove { RemoveHandler(CheckedEvent, value); }
        }
        public TextRadioBox() {
            var columnDef = new ColumnDefinition();
            columnDef = new ColumnDefinition();
            // Both columns size to their content: the ring in column 0 and the label in column 1.
            columnDef.Width = new GridLength(1, GridUnitType.Auto);
            ColumnDefinitions.Add(columnDef);
            columnDef = new ColumnDefinition();
            columnDef = new ColumnDefinition();
            columnDef.Width = new GridLength(1, GridUnitType.Auto);
            ColumnDefinitions.Add(columnDef);

            SetResourceReference(BackgroundProperty, "GridColor");
            HorizontalAlignment = HorizontalAlignment.Left;
            VerticalAlignment = VerticalAlignment.Center;
            // A click can only check the box; it is unchecked only when a sibling is checked or
            // code sets IsChecked to false.
            MouseLeftButtonDown += (object s, MouseButtonEventArgs e) => {
                if (!IsChecked) {
                    IsChecked = true;
                }
            };

            Canvas canvas = new Canvas();
            canvas.UseLayoutRounding= canvas.SnapsToDevicePixels = true;
            Children.Add(canvas);
            shadow = new Ellipse();
            light = new Ellipse();
            check = new Ellipse();
            // The light ring sits one pixel unit right of and below the shadow ring, and the
            // canvas is one unit larger than the ellipses so the offset ring still fits.
            Canvas.SetLeft(light, Macro.Pixel1);
            Canvas.SetTop(light, Macro.Pixel1);
            canvas.Children.Add(shadow);
            canvas.Children.Add(light);
            canvas.Children.Add(check);
            shadow.SetResourceReference(Shape.StrokeProperty, "TextCheckBoxShadow");
            light.SetResourceReference(Shape.StrokeProperty, "TextCheckBoxLight");
            shadow.Width=shadow.Height=light.Width=light.Height=check.Width=check.Height= Tool.GetNearestLogicSize(15);
            canvas.Width = canvas.Height = shadow.Width + (Macro.Pixel1);
            shadow.StrokeThickness= light.StrokeThickness= Macro.Pixel2;
            check.StrokeThickness = Macro.Pixel1 * 1.5;
            check.SetResourceReference(Shape.StrokeProperty, "TextRadioBox");
            check.SetResourceReference(Shape.FillProperty, "TextRadioBoxFill");
            // The filled check ellipse starts hidden and shows only while checked, when the two
            // rings are hidden instead.
            check.Visibility = Visibility.Hidden;

        }
        public bool IsChecked {
            get { return _IsChecked; }
            set {
                // Acting only on a real change keeps a repeated set from raising Checked again and
                // prevents recursion, because unchecking a sibling takes the false branch, which
                // never touches its siblings.
                if (_IsChecked != value) {
                    _IsChecked = value;
                    if (_IsChecked) {
                        check.Visibility = Visibility.Visible;
                        shadow.Visibility = light.Visibility = Visibility.Hidden;
                        // Siblings are cleared only when the control sits directly in a Panel.
                        if (Parent is Panel) {
                            foreach (object c in (Parent as Panel).Children) {
                                TextRadioBox rBox = c as TextRadioBox;
                                if (rBox != null&& c!=this) {
                                    if (rBox.IsChecked) {
                                        rBox.IsChecked = false;
                                    }
                                }
                            }
                        }
                    }
                    else {
                        check.Visibility = Visibility.Hidden;
                        shadow.Visibility = light.Visibility = Visibility.Visible;
                    }
                    if (IsAutoBold) {
                        IsBold = _IsChecked;
                    }
                    // Raised after the siblings are unchecked, so their Checked events fire before
                    // this one.
                    RaiseEvent(new RoutedEventArgs(CheckedEvent, this));
                }
            }
        }
        public string Content {
            get { return _Content; }
            set {
                _Content = value;
                // The labels of an earlier Content are taken out; the ring canvas is child 0.
                Children.RemoveRange(1, Children.Count - 1);
                // A hidden bold copy of the text shares column 1; since a Hidden element still
                // takes layout space, the column is always as wide as the bold text, and switching
                // IsBold does not shift the layout.
                TextBlock back = new TextBlock();
                // When the text is a key in the application resources, it is bound as a dynamic
                // resource reference that follows resource changes; otherwise the string itself is
                // shown.
                if(Application.Current.Resources.Contains(_Content)) {
                    back.SetResourceReference(TextBlock.TextProperty, _Content);
                }
                else {
                    back.Text = _Content;
                }
                back.FontWeight = FontWeights.Bold;
                back.HorizontalAlignment = HorizontalAlignment.Left;
                back.VerticalAlignment = VerticalAlignment.Center;
                back.Margin = new Thickness(6, 0, 0, 0);
                back.Visibility = Visibility.Hidden;
                Grid.SetColumn(back, 1);
                Children.Add(back);

                viewTextBlock = new TextBlock();
                if (Application.Current.Resources.Contains(_Content)) {
                    viewTextBlock.SetResourceReference(TextBlock.TextProperty, _Content);
                }
                else {
                    viewTextBlock.Text = _Content;
                }
                viewTextBlock.FontWeight = _IsBold ? FontWeights.Bold : FontWeights.Normal;
                viewTextBlock.HorizontalAlignment = HorizontalAlignment.Left;
                viewTextBlock.VerticalAlignment = VerticalAlignment.Center;
                viewTextBlock.Margin = new Thickness(6, 0, 0, 0);
                Grid.SetColumn(viewTextBlock, 1);
                Children.Add(viewTextBlock);
            }
        }
        /// <summary>
        /// Before Content is set there is no text block, so the value is only stored, and Content
        /// applies it when it builds the label.
        /// </summary>
        public bool IsBold {
            get { return _IsBold; }
            set {
                _IsBold = value;
                if(viewTextBlock != null) { 
                    viewTextBlock.FontWeight = _IsBold ? FontWeights.Bold : FontWeights.Normal;
                }
            }
        }
    }
}

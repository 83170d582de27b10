/*
 * Shows a localized slider label as two stacked TextBlocks in a Grid. A transparent bold copy
 * fixes the layout width, and the visible copy switches between normal and bold. Clicking the
 * label resets the first sibling BoxSlider or NumberBox with the same KeyName to its default
 * value.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;

namespace Zalvovex
{
    /// <summary>
    /// SliderTextBlock
    /// </summary>
    public class SliderTextBlock : Grid
    {
        public string KeyName
        {
            get { return _KeyName; }
            // Both blocks follow the same dynamic resource, so the label's text updates when the
            // resource changes and the width stays sized to its bold form.
            set
            {
                _KeyName = value;
                backgroundTextBlock.SetResourceReference(TextBlock.TextProperty, Macro.ActData[_KeyName].PanelName);
                foregroundTextBlock.SetResourceReference(TextBlock.TextProperty, Macro.ActData[_KeyName].PanelName);
            }
        }
        private TextBlock backgroundTextBlock, foregroundTextBlock;
        private string _KeyName;
        public SliderTextBlock()
        {
            backgroundTextBlock = new TextBlock();
            foregroundTextBlock = new TextBlock();
            backgroundTextBlock.FontWeight = FontWeights.Bold;
            // The hidden bold copy sets the grid's width, so SetNormalWeight never shifts the
            // right-aligned label.
            backgroundTextBlock.Foreground = Brushes.Transparent;
            HorizontalAlignment = HorizontalAlignment.Right;
            foregroundTextBlock.HorizontalAlignment = backgroundTextBlock.HorizontalAlignment = HorizontalAlignment.Right;
            foregroundTextBlock.VerticalAlignment = backgroundTextBlock.VerticalAlignment = VerticalAlignment.Center;
            Children.Add(backgroundTextBlock);
            Children.Add(foregroundTextBlock);
            // The parent is expected to be a Panel, since its Children are scanned. The scan stops
            // at the first match.
            this.MouseDown += delegate(object s, MouseButtonEventArgs e)
            {
                foreach (var child in (Parent as Panel).Children)
                {
                    var b = child as BoxSlider;
                    if (b != null)
                        if (KeyName.Equals(b.KeyName))
                        {
                            b.SetValue(b.Default, true, true, true);
                            break;
                        }
                        else continue;
                    var n = child as NumberBox;
                    if (n != null)
                        if (KeyName.Equals(n.KeyName))
                        {
                            n.SetValue(n.Default, true);
                            break;
                        }
                }
            };
        }
        /// <summary>
        /// Passing true shows normal weight and false shows bold. Only the visible copy changes.
        /// </summary>
        public void SetNormalWeight(bool val)
        {
            this.foregroundTextBlock.FontWeight = val ? FontWeights.Normal : FontWeights.Bold;
        }
    }
}

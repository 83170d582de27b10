/*
 * Lists the entries of Tool.EventQueue in a text box sized from the owner window, and copies the
 * whole text to the clipboard.
 */
using Zalvovex.Core;
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Zalvovex
{
    public partial class EventWindow:Window
    {


        public EventWindow(Window ownerWindow) {
            InitializeComponent();
            Owner = ownerWindow;
            // The window is 75% of the owner's size but at least 800×600, e.g. a 1000-pixel-wide
            // owner gives 800.
            Width = Math.Max(ownerWindow.ActualWidth * 0.75, 800);
            Height = Math.Max(ownerWindow.ActualHeight * 0.75, 600);

            StringBuilder content = new StringBuilder();
            string[] events = Tool.EventQueue.ToArray();
            // The snapshot is walked from last to first, so its final entry is listed first, after
            // any text the box already had.
            for(int i = events.Length-1; i >= 0; i--) {
                content.AppendLine(events[i]);
            }
            textBox.Text=textBox.Text+ content.ToString();
            Clipboard.SetText(textBox.Text);
        }

        public void WindowKeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Escape || e.Key == Key.Enter) {
                CloseClick(null, null);
                e.Handled = true;
            }
        }

        public void CloseClick(object sender, RoutedEventArgs e) {
            Close();
        }
    }
}

/*
 * Runs a slideshow over the main window's thumbnails: a worker thread renders each photo, and the
 * UI thread presents it through two viewports that cross-fade. The worker loop loads a photo and
 * waits until the chosen interval has passed since the last one was shown, or until pause ends or
 * a skip is requested. It then hands the surface to whichever viewport is hidden and asks the main
 * window's dispatcher for the next thumbnail whose rating is in the show set. Buttons and keys
 * reach the worker through the shared fastView, isPause, slideshowPtr and lastViewTime fields, or
 * by aborting it with a command number for previous and rotate. A dispatcher timer fades out the
 * tool panel and hides the cursor when idle, and mouse movement or key presses bring them back.
 * The displayed photo's rating and tags are edited through its thumbnail and config info.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Zalvovex.Core;
using System.Windows.Threading;
using System.Windows.Interop;

namespace Zalvovex {
    public partial class SlideshowWindow : Window {

        /// <summary>
        /// Reference chart data in text form, handed to ChartSearcher when a photo's info is
        /// filled. Each chart block opens with a ':' line giving its name, row and column counts
        /// and order. Lines starting with '%' carry remarks and column headings, and every other
        /// line holds a patch name, some with a leading '*', followed by three tab-separated L, a
        /// and b values.
        /// </summary>
        internal const string WhiteBalanceStd = ":Name=ColorCheckerSG140, Row=10, Column=14, Order=Row\r\n%digital_colorchecker_sg_l_a_b.txt from www.xtire.com\r\n%Patch\tLAB_L\tLAB_A\tLAB_B\r\n*A1\t96.55\t-0.91\t0.57\r\n*A2\t6.43\t-0.06\t-0.41\r\n*A3\t49.7\t-0.18\t0.03\r\n*A4\t96.5\t-0.89\t0.59\r\n*A5\t6.5\t-0.06\t-0.44\r\n*A6\t49.66\t-0.2\t0.01\t\r\n*A7\t96.52\t-0.91\t0.58\r\n*A8\t6.49\t-0.02\t-0.28\r\n*A9\t49.72\t-0.2\t0.04\r\n*A10\t96.43\t-0.91\t0.67\r\n*B1\t49.72\t-0.19\t0.02\r\nB2\t32.6\t51.58\t-10.85\r\nB3\t60.75\t26.22\t-18.69\r\nB4\t28.69\t48.28\t-39\r\nB5\t49.38\t-15.43\t-48.48\r\nB6\t60.63\t-30.77\t-26.23\r\nB7\t19.29\t-26.37\t-6.15\r\nB8\t60.15\t-41.77\t-12.6\r\nB9\t21.42\t1.67\t8.79\r\n*B10\t49.69\t-0.2\t0.01\r\n*C1\t6.5\t-0.03\t-0.67\r\nC2\t21.82\t17.33\t-18.35\r\nC3\t41.53\t18.48\t-37.26\r\nC4\t19.99\t-0.16\t-36.29\r\nC5\t60.16\t-18.45\t-31.42\r\nC6\t19.94\t-17.92\t-20.96\r\nC7\t60.68\t-6.05\t-32.81\r\nC8\t50.81\t-49.8\t-9.63\r\nC9\t60.65\t-39.77\t20.76\r\n*C10\t6.53\t-0.03\t-0.43\r\n*D1\t96.56\t-0.91\t0.59\r\nD2\t84.19\t-1.95\t-8.23\r\nD3\t84.75\t14.55\t0.23\r\nD4\t84.87\t-19.07\t-0.82\r\nD5\t85.15\t13.48\t6.82\r\nD6\t84.17\t-10.45\t26.78\r\nD7\t61.74\t31.06\t36.42\r\nD8\t64.37\t20.82\t18.92\r\nD9\t50.4\t-53.22\t14.62\r\n*D10\t96.51\t-0.89\t0.65\r\n*E1\t49.74\t-0.19\t0.03\r\nE2\t31.91\t18.62\t21.99\r\nE3\t60.74\t38.66\t70.97\r\nE4\t19.35\t22.23\t-58.86\r\nE5\t96.52\t-0.91\t0.62\r\nE6\t6.66\t0\t-0.3\r\nE7\t76.51\t20.81\t22.72\r\nE8\t72.79\t29.15\t24.18\r\nE9\t22.33\t-20.7\t5.75\r\n*E10\t49.7\t-0.19\t0.01\r\n*F1\t6.53\t-0.05\t-0.61\r\nF2\t63.42\t20.19\t19.22\r\nF3\t34.94\t11.64\t-50.7\r\nF4\t52.03\t-44.15\t39.04\r\nF5\t79.43\t0.29\t-0.17\r\nF6\t30.67\t-0.14\t-0.53\r\nF7\t63.6\t14.44\t26.07\r\nF8\t64.37\t14.5\t17.05\r\nF9\t60.01\t-44.33\t8.49\r\n*F10\t6.63\t-0.01\t-0.47\r\n*G1\t96.56\t-0.93\t0.59\r\nG2\t46.37\t-5.09\t-24.46\r\nG3\t47.08\t52.97\t20.49\r\nG4\t36.04\t64.92\t38.51\r\nG5\t65.05\t0\t-0.32\r\nG6\t40.14\t-0.19\t-0.38\r\nG7\t43.77\t16.46\t27.12\r\nG8\t64.39\t17\t16.59\r\nG9\t60.79\t-29.74\t41.5\r\n*G10\t96.48\t-0.89\t0.64\r\n*H1\t49.75\t-0.21\t0.01\r\nH2\t38.18\t-16.99\t30.87\r\nH3\t21.31\t29.14\t-27.51\r\nH4\t80.57\t3.85\t89.61\r\nH5\t49.71\t-0.2\t0.03\r\nH6\t60.27\t0.08\t-0.41\r\nH7\t67.34\t14.45\t16.9\r\nH8\t64.69\t16.95\t18.57\r\nH9\t51.12\t-49.31\t44.41\r\n*H10\t49.7\t-0.2\t0.02\r\n*I1\t6.67\t-0.05\t-0.64\r\nI2\t51.56\t9.16\t-26.88\r\nI3\t70.83\t-24.26\t64.77\r\nI4\t48.06\t55.33\t-15.61\r\nI5\t35.26\t-0.09\t-0.24\r\nI6\t75.16\t0.25\t-0.2\r\nI7\t44.54\t26.27\t38.93\r\nI8\t35.91\t16.59\t26.46\r\nI9\t61.49\t-52.73\t47.3\r\n*I10\t6.59\t-0.05\t-0.5\r\n*J1\t96.58\t-0.9\t0.61\r\nJ2\t68.93\t-34.58\t-0.34\r\nJ3\t69.65\t20.09\t78.57\r\nJ4\t47.79\t-33.18\t-30.21\r\nJ5\t15.94\t-0.42\t-1.2\r\nJ6\t89.02\t-0.36\t-0.48\r\nJ7\t63.43\t25.44\t26.25\r\nJ8\t65.75\t22.06\t27.82\r\nJ9\t61.47\t17.1\t50.72\r\n*J10\t96.53\t-0.89\t0.66\r\n*K1\t49.79\t-0.2\t0.03\r\nK2\t85.17\t10.89\t17.26\r\nK3\t89.74\t-16.52\t6.19\r\nK4\t84.55\t5.07\t-6.12\r\nK5\t84.02\t-13.87\t-8.72\r\nK6\t70.76\t0.07\t-0.35\r\nK7\t45.59\t-0.05\t0.23\r\nK8\t20.3\t0.07\t-0.32\r\nK9\t61.79\t-13.41\t55.42\r\n*K10\t49.72\t-0.19\t0.02\r\n*L1\t6.77\t-0.05\t-0.44\r\nL2\t21.85\t34.37\t7.83\r\nL3\t42.66\t67.43\t48.42\r\nL4\t60.33\t36.56\t3.56\r\nL5\t61.22\t36.61\t17.32\r\nL6\t62.07\t52.8\t77.14\r\nL7\t72.42\t-9.82\t89.66\r\nL8\t62.03\t3.53\t57.01\r\nL9\t71.95\t-27.34\t73.69\r\n*L10\t6.59\t-0.04\t-0.45\r\n*M1\t49.77\t-0.19\t0.04\r\nM2\t41.84\t62.05\t10.01\r\nM3\t19.78\t29.16\t-7.85\r\nM4\t39.56\t65.98\t33.71\r\nM5\t52.39\t68.33\t47.84\r\nM6\t81.23\t24.12\t87.51\r\nM7\t81.8\t6.78\t95.75\r\nM8\t71.72\t-16.23\t76.28\r\nM9\t20.31\t14.45\t16.74\r\n*M10\t49.68\t-0.19\t0.05\r\n*N1\t96.48\t-0.88\t0.68\r\n*N2\t49.69\t-0.18\t0.03\r\n*N3\t6.39\t-0.04\t-0.33\r\n*N4\t96.54\t-0.9\t0.67\r\n*N5\t49.72\t-0.18\t0.05\r\n*N6\t6.49\t-0.03\t-0.41\r\n*N7\t96.51\t-0.9\t0.69\r\n*N8\t49.7\t-0.19\t0.07\r\n*N9\t6.47\t0\t-0.38\r\n*N10\t96.46\t-0.89\t0.71\r\n%\r\n:Name=ColorChecker24, Row=4, Column=6, Order=Column\r\n%ColorData-1p_EN.pdf from www.xtire.com\r\n%Patch\tLAB_L\tLAB_A\tLAB_B\r\nC1\t37.986\t13.555\t14.059\r\nC2\t65.711\t18.13\t17.81\r\nC3\t49.927\t-4.88\t-21.925\r\nC4\t43.139\t-13.095\t21.905\r\nC5\t55.112\t8.844\t-25.399\r\nC6\t70.719\t-33.397\t-0.199\r\nC7\t62.661\t36.067\t57.096\r\nC8\t40.02\t10.41\t-45.964\r\nC9\t51.124\t48.239\t16.248\r\nC10\t30.325\t22.976\t-21.587\r\nC11\t72.532\t-23.709\t57.255\r\nC12\t71.941\t19.363\t67.857\r\nC13\t28.778\t14.179\t-50.297\r\nC14\t55.261\t-38.342\t31.37\r\nC15\t42.101\t53.378\t28.19\r\nC16\t81.733\t4.039\t79.819\r\nC17\t51.935\t49.986\t-14.574\r\nC18\t51.038\t-28.631\t-28.638\r\nC19\t96.539\t-0.425\t1.186\r\nC20\t81.257\t-0.638\t-0.335\r\nC21\t66.766\t-0.734\t-0.504\r\nC22\t50.867\t-0.153\t-0.27\r\nC23\t35.656\t-0.421\t-1.231\r\nC24\t20.461\t-0.079\t-0.973\r\n%The data in this file is reported in CIE L* a* b* data for illuminant D50 and 2 degree observer and is being supplied by X-Rite, Inc. This information can be used for personal and educational but not for commercial purposes without license from X-rite, Inc.";

        /// <summary>
        /// Slide intervals in seconds, indexed by slideshowPtr, whose default of 2 starts the show
        /// at 3 seconds. The +/- controls move the index one step, kept within 0..9.
        /// </summary>
        private int[] SlideshowTimeSet = new int[] { 1, 2, 3, 4, 6, 8, 12, 15, 20, 30 };
        private int slideshowPtr = 2;

        /// <summary>
        /// Time the current photo was handed to the UI; the worker waits until the interval has
        /// passed since this moment. Handled key shortcuts reset it so the countdown starts over.
        /// </summary>
        private DateTime lastViewTime;
        /// <summary>
        /// Set by the UI to skip the remaining wait and to show the next image without a
        /// cross-fade; the UI thread clears it once that image is on screen.
        /// </summary>
        private bool fastView;
        /// <summary>
        /// Viewport that receives the newest image; backgroundViewport holds the previous one,
        /// which fades out.
        /// </summary>
        private FullViewport curViewport;
        private FullViewport backgroundViewport;
        /// <summary>
        /// Thumbnail of the photo currently on screen; rating, tag, previous and rotate actions all
        /// act on it.
        /// </summary>
        private Thumbnail presentThumb;
        /// <summary>
        /// Cross-fade animations rebuilt by UpdateTime whenever the interval changes; ani01 fades
        /// the new viewport in and ani10 fades the old one out.
        /// </summary>
        private DoubleAnimation ani01;
        private DoubleAnimation ani10;
        /// <summary>
        /// Idle timer that hides the tool panel and cursor when it ticks; every call to resetTime
        /// restarts its countdown.
        /// </summary>
        private DispatcherTimer timer;
        /// <summary>
        /// Mouse position when the panel was last hidden or shown, used to ignore jitter below the
        /// system drag distance.
        /// </summary>
        private Point lastMousePoint;

        private DoubleAnimation timerTo1;
        private DoubleAnimation timerTo0;

        /// <summary>
        /// Worker thread that renders and paces the slides; Previous and the rotate commands reach
        /// it through Thread.Abort with a command number as the abort state.
        /// </summary>
        public Thread ShowThread { get; set; }

        public SlideshowWindow() {
            InitializeComponent();
        }

        /// <summary>
        /// Fixes the widths of the interval and counter texts to their widest expected content so
        /// they do not resize as values change, then wires up the idle timer and mouse handlers.
        /// </summary>
        private void Window_Initialized(object sender, EventArgs e) {
            // 30 is the largest entry in SlideshowTimeSet, so measuring this text gives the widest
            // label; the text is cleared here and filled later by UpdateTime.
            SlideshowTime.Text = 30 + " " + Tool.GetStr("SlideshowTime");
            SlideshowTime.Measure(Macro.MaxSize);
            SlideshowTime.Width = SlideshowTime.DesiredSize.Width;
            SlideshowTime.Text = null;

            // With a null thumbnail GetNumber matches nothing, so only the total count matters;
            // putting it on both sides of the slash measures the widest counter.
            Int32Size num = Zalvovex.SlideshowWindow.GetNumber(null);
            NumberText.Text = num.Height + "/" + num.Height;
            NumberText.Measure(Macro.MaxSize);
            NumberText.Width = NumberText.DesiredSize.Width;
            NumberText.Text = null;

            // Keeping keyboard focus on this element, not on the tags box, lets
            // Window_PreviewKeyDown treat keys as shortcuts.
            Keyboard.Focus(HideElement);

            this.lastViewTime = DateTime.MinValue;
            this.timerTo1 = new DoubleAnimation(1, new Duration(TimeSpan.FromMilliseconds(150)));
            this.timerTo1.Freeze();
            this.timerTo0 = new DoubleAnimation(0, new Duration(TimeSpan.FromMilliseconds(750)));
            this.timerTo0.Freeze();

            this.timer = new DispatcherTimer();
            this.timer.Interval = TimeSpan.FromSeconds(3);
            // On tick the panel fades out and the cursor is hidden; a null Cursor later tells
            // ViewPanelAndResetTime whether the panel is showing. While the tags box has focus the
            // panel stays up and the countdown restarts instead.
            this.timer.Tick += (xs, xe) => {
                if (Keyboard.FocusedElement == this.TagsTextBox) {
                    this.resetTime();
                    return;
                }

                this.SlideshowToolPanel.BeginAnimation(OpacityProperty, this.timerTo0, HandoffBehavior.SnapshotAndReplace);
                this.Cursor = Cursors.None;

                // Recording the position here means the mouse must move beyond the drag distance
                // from where it rested before the panel comes back.
                this.lastMousePoint = Mouse.GetPosition(this);
                return;
            };
            // The panel stays up longer, 6 s instead of 3 s, while the mouse is over it.
            this.SlideshowToolPanel.MouseLeave += (xs, xe) => {
                this.timer.Interval = TimeSpan.FromSeconds(3);
                return;
            };
            this.SlideshowToolPanel.MouseEnter += (xs, xe) => {
                this.timer.Interval = TimeSpan.FromSeconds(6);
                return;
            };
            this.MouseMove += (xs, xe) => {
                Point now = xe.GetPosition(this);
                // Moves under the system drag thresholds are ignored, so a resting mouse that
                // jitters by a pixel does not bring the panel back.
                if (Math.Abs(now.X - this.lastMousePoint.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(now.Y - this.lastMousePoint.Y) > SystemParameters.MinimumVerticalDragDistance) {

                    this.ViewPanelAndResetTime();

                    this.lastMousePoint = now;
                }
                return;
            };

            // Builds the cross-fade animations and the interval text for the default interval.
            this.UpdateTime();
        }

        private void resetTime() {
            this.timer.Stop();
            this.timer.Start();
        }

        /// <summary>
        /// Fades the panel in and shows the cursor only when the tick hid them, which leaves Cursor
        /// non-null; either way the idle countdown restarts.
        /// </summary>
        private void ViewPanelAndResetTime() {
            if (this.Cursor != null) {
                this.SlideshowToolPanel.BeginAnimation(OpacityProperty, this.timerTo1, HandoffBehavior.SnapshotAndReplace);
                this.Cursor = null;
            }
            this.resetTime();
        }

        /// <summary>
        /// Makes the four rating boxes act as one group: checking one unchecks whichever other was
        /// checked, so at most one stays checked. Checking stores the box's rating, and unchecking
        /// stores 0.
        /// </summary>
        private void Rate_Checked(object sender, RoutedEventArgs e) {
            CheckBox item = sender as CheckBox;
            if (item.IsChecked == true) {
                if (Rate1.IsChecked == true && Rate1 != item) {
                    Rate1.IsChecked = false;
                } else if (Rate2.IsChecked == true && Rate2 != item) {
                    Rate2.IsChecked = false;
                } else if (Rate3.IsChecked == true && Rate3 != item) {
                    Rate3.IsChecked = false;
                } else if (RateX.IsChecked == true && RateX != item) {
                    RateX.IsChecked = false;
                }
            }

            // setPhoto is true while UpdateRateTags sets the boxes from the photo, so those
            // programmatic changes are not written back as new ratings.
            if (!this.setPhoto) {
                if (item.IsChecked.Value) {
                    // Each box's Tag holds its rating as text, parsed with the invariant culture.
                    this.presentThumb.SetRate(Int16.Parse(item.Tag as string, System.Globalization.CultureInfo.InvariantCulture));
                } else {
                    this.presentThumb.SetRate(0);
                }
            }
        }

        /// <summary>
        /// Empty text is stored as null and other text is trimmed. The value goes to both the photo
        /// config and the thumbnail's own tag editor, and the config file is written on every
        /// change.
        /// </summary>
        private void TagsTextBox_TextChanged(object sender, TextChangedEventArgs e) {
            this.presentThumb.Photo.ConfigInfo.TA = this.presentThumb.TagsEdit.Text =
                string.IsNullOrEmpty(this.TagsTextBox.Text) ? null : this.TagsTextBox.Text.Trim();
            Tool.WriteConfigFile(this.presentThumb.Photo);
        }

        /// <summary>
        /// Cross-fade length is a fifth of the interval, clamped to 0.2..1 s: 3 s gives 0.6 s, 1 s
        /// gives 0.2 s, and 8 s or more gives 1 s.
        /// </summary>
        private void UpdateTime() {
            double time = this.SlideshowTimeSet[this.slideshowPtr] / 5.0;
            time = Math.Min(1d, Math.Max(0.2, time));
            Duration du = new Duration(TimeSpan.FromSeconds(time));
            this.ani10 = new DoubleAnimation(1, 0, du);
            this.ani10.Freeze();
            this.ani01 = new DoubleAnimation(0, 1, du);
            this.ani01.Freeze();
            SlideshowTime.Text = SlideshowTimeSet[slideshowPtr] + " " + Tool.GetStr("SlideshowTime");
        }

        /// <summary>
        /// The bounds check keeps slideshowPtr within the array, so pressing past either end does
        /// nothing.
        /// </summary>
        private void SubTime_Click(object sender, RoutedEventArgs e) {
            if (this.slideshowPtr > 0) {
                this.slideshowPtr--;
                this.UpdateTime();
            }
        }

        private void AddTime_Click(object sender, RoutedEventArgs e) {
            if (this.slideshowPtr < this.SlideshowTimeSet.Length - 1) {
                this.slideshowPtr++;
                this.UpdateTime();
            }
        }

        /// <summary>
        /// While true, the worker's wait loop holds the current photo regardless of fastView.
        /// </summary>
        private bool isPause;
        /// <summary>
        /// Restarting the timer keeps the panel visible for a full idle period after the click.
        /// </summary>
        private void Pause_Click(object sender, RoutedEventArgs e) {
            this.timer.Stop();
            this.timer.Start();
            this.isPause = true;
            this.PlayButton.Visibility = Visibility.Visible;
            this.PauseButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Setting fastView on resume shows the next photo at once instead of waiting out a fresh
        /// interval.
        /// </summary>
        private void Play_Click(object sender, RoutedEventArgs e) {
            this.timer.Stop();
            this.timer.Start();
            this.fastView = true;
            this.isPause = false;
            this.PlayButton.Visibility = Visibility.Collapsed;
            this.PauseButton.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Aborts the worker with command 0. Its handler steps back from the displayed thumbnail,
        /// and fastView makes that photo appear without waiting or fading.
        /// </summary>
        private void Previous_Click(object sender, RoutedEventArgs e) {
            this.fastView = true;
            this.ShowThread.Abort(0);
        }

        /// <summary>
        /// The next photo is already rendered and waiting, so cutting the wait short is enough.
        /// </summary>
        private void Next_Click(object sender, RoutedEventArgs e) {
            this.fastView = true;
        }

        /// <summary>
        /// Commands 1 and 2 make the worker rotate the displayed photo 90 degrees left or right and
        /// render it again.
        /// </summary>
        private void RotateLeft_Click(object sender, RoutedEventArgs e) {
            this.fastView = true;
            this.ShowThread.Abort(1);
        }

        private void RotateRight_Click(object sender, RoutedEventArgs e) {
            this.fastView = true;
            this.ShowThread.Abort(2);
        }

        private void Close_Click(object sender, RoutedEventArgs e) {
            this.Close();
        }

        /// <summary>
        /// Returns the 1-based position of showThumb among thumbnails whose rating is in the main
        /// window's ShowSet as Width, and the number of such thumbnails as Height. Example: ratings
        /// 1, 0, 2 with ShowSet {1, 2} and showThumb third gives 2/2. If showThumb is not counted
        /// itself, Width is the count of shown thumbnails before it, or 0 when it is absent.
        /// </summary>
        private static Int32Size GetNumber(Thumbnail showThumb) {
            int count = 0;
            int index = 0;
            MainWindow mw = Application.Current.MainWindow as MainWindow;
            foreach (TargetPanel tp in mw.GroupStack.Children)
                foreach (Thumbnail tmpThumb in tp.ContPanel.Children) {
                    if (mw.ShowSet.Contains(tmpThumb.Photo.ConfigInfo.RA)) {
                        count++;
                    }
                    if (showThumb == tmpThumb) {
                        index = count;
                    }
                }
            return new Int32Size(index, count);
        }

        /// <summary>
        /// Shows the window while it is still transparent, sizes the render target from the
        /// viewport's layout slot and starts the worker at showThumb. The window becomes visible
        /// only after the first photo is presented.
        /// </summary>
        public void Slideshow(Thumbnail showThumb) {
            this.Opacity = 0;
            this.Show();

            MainWindow mw = Owner as MainWindow;
            this.showSet = mw.ShowSet;
            // 120 logical units are taken off each dimension of the slot before converting to
            // physical pixels for rendering; for example, a 1920 x 1080 slot yields 1800 x 960
            // before conversion.
            Rect slotRect = LayoutInformation.GetLayoutSlot(this.SlideshowFullViewportA);
            int containerWidthP = Tool.GetPhysicsSize(slotRect.Width - 120);
            int containerHeightP = Tool.GetPhysicsSize(slotRect.Height - 120);

            // Clears the shared surface pointer before the worker starts; the UI later binds
            // DllProxy.Surface.Ptr as the viewport's back buffer.
            DllProxy.Surface.Ptr = IntPtr.Zero;

            // Each pass renders showThumb, waits, presents it and advances; abort commands and
            // failures redirect showThumb and loop again.
            this.ShowThread = new Thread(delegate() {
                while (true) {
                    Photo photo = showThumb.Photo;
                    try {
                        // Photo info is filled only once. A chart searcher over WhiteBalanceStd is
                        // passed only when Macro.Ver is 0 or 4, otherwise null.
                        if (!photo.Info.IsFill) {
                            ChartSearcher searcher = (Macro.Ver == 0 || Macro.Ver == 4) ? new ChartSearcher(WhiteBalanceStd) : null;
                            photo.FillInfo(false, searcher);
                        }
                        // Renders the photo with its current preset, including its rotation, sized
                        // to the container computed above.
                        Preset preset = photo.CreatePreset();
                        photo.GetEffect(PhotoObjectType.Surface, preset, true,
                            new TargetSize(photo, containerWidthP, containerHeightP, true, false), preset.Rotate, 0, 0, 1, ColorSpace.UnknownRgb, true);

                        // Poll every millisecond. Pause holds the photo even when fastView is set,
                        // because && binds tighter than ||. Otherwise the wait lasts until the
                        // current interval has passed since lastViewTime, unless fastView cuts it
                        // short. The interval is read again on each pass, so +/- takes effect
                        // during the current wait.
                        while (this.isPause || !this.fastView && (TimeSpan.FromSeconds(SlideshowTimeSet[slideshowPtr]) > (DateTime.Now - lastViewTime)))
                            Thread.Sleep(1);
                        // The countdown for this photo starts now, just before it is presented.
                        lastViewTime = DateTime.Now;
                        this.presentThumb = showThumb;

                        // Presentation runs synchronously at Send priority on the UI thread,
                        // because the viewports, counter and rating controls are UI objects.
                        this.Dispatcher.Invoke(DispatcherPriority.Send, (Action)(delegate() {
                            #region Action
                            // The viewport that has faded to 0 takes the new image, so A and B
                            // alternate between slides.
                            if (this.SlideshowFullViewportA.Opacity == 0) {
                                curViewport = this.SlideshowFullViewportA;
                                backgroundViewport = this.SlideshowFullViewportB;
                            } else {
                                curViewport = this.SlideshowFullViewportB;
                                backgroundViewport = this.SlideshowFullViewportA;
                            }

                            Int32Size sum = GetNumber(showThumb);
                            this.NumberText.Text = sum.Width + "/" + sum.Height;

                            // The lock serialises binding the surface with any other code locking
                            // DllProxy.Surface. The image must be locked before SetBackBuffer and
                            // AddDirtyRect, and Unlock presents the frame. A dirty rect covering
                            // the whole image is added only when the surface is valid.
                            lock (DllProxy.Surface) {
                                curViewport.Img.Lock();
                                curViewport.Img.SetBackBuffer(D3DResourceType.IDirect3DSurface9, DllProxy.Surface.Ptr);
                                if (!DllProxy.Surface.IsInvalid) curViewport.Img.AddDirtyRect(new Int32Rect(0, 0, curViewport.Img.PixelWidth, curViewport.Img.PixelHeight));
                                curViewport.Img.Unlock();
                                // The viewport is sized to the rendered image in logical units, so
                                // the image shows at its pixel size.
                                curViewport.Width = Tool.GetLogicSize(curViewport.Img.PixelWidth);
                                curViewport.Height = Tool.GetLogicSize(curViewport.Img.PixelHeight);
                            }

                            // A running animation overrides a local Opacity value, so both
                            // animations are removed before the opacities are set. Clearing
                            // fastView here lets the worker go on.
                            if (fastView) {
                                curViewport.BeginAnimation(OpacityProperty, null);
                                backgroundViewport.BeginAnimation(OpacityProperty, null);
                                this.curViewport.Opacity = 1;
                                this.backgroundViewport.Opacity = 0;
                                this.fastView = false;
                            } else {
                                // SnapshotAndReplace starts each fade from the current opacity,
                                // even when the previous fade is still running.
                                curViewport.BeginAnimation(OpacityProperty, this.ani01, HandoffBehavior.SnapshotAndReplace);
                                backgroundViewport.BeginAnimation(OpacityProperty, this.ani10, HandoffBehavior.SnapshotAndReplace);
                            }

                            // The panel stays disabled until the first photo is shown, which also
                            // keeps every key shortcut except Escape inactive until then.
                            if (!this.SlideshowToolPanel.IsEnabled)
                                this.SlideshowToolPanel.IsEnabled = true;
                            this.UpdateRateTags();

                            // Reveals the window that Slideshow made transparent.
                            this.Opacity = 1;
                            #endregion
                        }));

                        while (this.fastView)
                            Thread.Sleep(1);
                        // Walking the thumbnail panels touches UI elements, so the next thumbnail
                        // is found on the main window's dispatcher.
                        mw.Dispatcher.Invoke((Action)delegate() {
                            showThumb = GetNextThumb(showThumb);
                        });
                    } catch (ThreadAbortException exp) {
                        if (exp.ExceptionState != null) {
                            int command = (int)exp.ExceptionState;
                            switch (command) {
                                case 0:
                                    DllProxy.Surface.Ptr = IntPtr.Zero;
                                    mw.Dispatcher.Invoke(DispatcherPriority.Send, (Action)delegate() {
                                        // Steps back from the photo on screen, not from showThumb,
                                        // which is already one ahead.
                                        showThumb = GetPreThumb(presentThumb);
                                    });
                                    Thread.ResetAbort();
                                    break;
                                case 1:
                                case 2:
                                    DllProxy.Surface.Ptr = IntPtr.Zero;
                                    mw.Dispatcher.Invoke(DispatcherPriority.Send, (Action)delegate() {
                                        Preset preset = this.presentThumb.Photo.CreatePreset();
                                        // The new angle is kept in (-180, 180]. Rotating left from
                                        // -90 gives -180, which wraps to 180; rotating right from
                                        // 180 gives 270, which wraps to -90.
                                        double currentAngle = Tool.GetBaseAngle(preset.Rotate);
                                        if (command == 1) {
                                            currentAngle -= 90;
                                            if (currentAngle <= -180)
                                                currentAngle += 360;
                                        } else {
                                            currentAngle += 90;
                                            if (currentAngle > 180)
                                                currentAngle -= 360;
                                        }
                                        // Records the rotation as an edit on the photo and marks
                                        // its thumbnail as edited. Setting showThumb to the
                                        // displayed thumbnail makes the next pass render it again
                                        // with the new angle.
                                        this.presentThumb.Photo.AddAct(new ActRotate(currentAngle, this.presentThumb.Photo));
                                        this.presentThumb.EditedImage.Visibility = Visibility.Visible;
                                        showThumb = presentThumb;
                                    });
                                    Thread.ResetAbort();
                                    break;
                            }
                            // Any abort carrying a state returns to the top of the loop with the
                            // redirected showThumb.
                            continue;
                        }
                        return;
                    } catch (Exception exp) {
                        Tool.WriteEvent("Don't view slideshow " + photo.Info.FullName, exp);
                        // The photo that failed is skipped, so the loop does not retry it at once.
                        mw.Dispatcher.Invoke((Action)delegate() {
                            showThumb = GetNextThumb(showThumb);
                        });
                    }
                }
            });
            // A background thread does not keep the process alive once the windows close.
            this.ShowThread.IsBackground = true;
            this.ShowThread.Priority = ThreadPriority.Normal;
            this.ShowThread.Start();
        }

        /// <summary>
        /// True while UpdateRateTags sets the rating boxes, so Rate_Checked does not store those
        /// changes.
        /// </summary>
        private bool setPhoto;
        /// <summary>
        /// Copies the displayed photo's tags and rating into the panel controls. A rating of -1 to
        /// 3 checks the matching box, with Rate_Checked clearing the others, and 0 clears them all;
        /// any other value leaves the boxes and rating text as they were.
        /// </summary>
        private void UpdateRateTags() {
            this.setPhoto = true;
            // Setting the tags box raises TagsTextBox_TextChanged, which writes the same value
            // back to the config.
            this.TagsTextBox.Text = this.TagsTextBlock.Text = this.presentThumb.Photo.ConfigInfo.TA;
            switch (this.presentThumb.Photo.ConfigInfo.RA) {
                case -1:
                    this.RateX.IsChecked = true;
                    this.RateText.Text = "û";
                    break;
                case 0:
                    this.RateX.IsChecked = this.Rate1.IsChecked = this.Rate2.IsChecked = this.Rate3.IsChecked = false;
                    this.RateText.Text = null;
                    break;
                case 1:
                    this.Rate1.IsChecked = true;
                    this.RateText.Text = "«";
                    break;
                case 2:
                    this.Rate2.IsChecked = true;
                    this.RateText.Text = "««";
                    break;
                case 3:
                    this.Rate3.IsChecked = true;
                    this.RateText.Text = "«««";
                    break;
            }
            this.setPhoto = false;
        }

        /// <summary>
        /// Reports whether the thumbnail is in any of the owner's panels, regardless of its rating
        /// or the show set.
        /// </summary>
        public bool ContainThumb(Thumbnail curThumb) {
            foreach (TargetPanel tp in (this.Owner as MainWindow).GroupStack.Children)
                foreach (Thumbnail tmpThumb in tp.ContPanel.Children) {
                    if (curThumb == tmpThumb) {
                        return true;
                    }
                }
            return false;
        }

        /// <summary>
        /// The main window's ShowSet, taken when the show starts; thumbnails whose rating is in it
        /// are eligible.
        /// </summary>
        private HashSet<int> showSet;
        /// <summary>
        /// Returns the first eligible thumbnail after curThumb in panel order, wrapping to the
        /// start. The second pass keeps find set, so past the end it checks again from the first
        /// panel, curThumb included; with thumbnails a, b, c, cur c and only a eligible, a is
        /// returned. If curThumb is not found or nothing is eligible, curThumb comes back, and a
        /// null curThumb returns the first thumbnail regardless of rating.
        /// </summary>
        private Thumbnail GetNextThumb(Thumbnail curThumb) {
            bool find = false;
            for (int tc = 0; tc < 2; tc++) {
                foreach (TargetPanel tp in (this.Owner as MainWindow).GroupStack.Children)
                    foreach (Thumbnail tmpThumb in tp.ContPanel.Children) {
                        if (curThumb == null) {
                            return tmpThumb;
                        }
                        if (find) {
                            if (showSet.Contains(tmpThumb.Photo.ConfigInfo.RA)) {
                                return tmpThumb;
                            }
                        } else {
                            find = curThumb == tmpThumb;
                        }
                    }
            }
            return curThumb;
        }

        /// <summary>
        /// Mirror of GetNextThumb that walks panels and thumbnails backwards, wrapping from the
        /// first to the last. A null or missing curThumb is never found, so it is returned
        /// unchanged.
        /// </summary>
        private Thumbnail GetPreThumb(Thumbnail curThumb) {
            bool find = false;
            StackPanel sp = (this.Owner as MainWindow).GroupStack;
            for (int tc = 0; tc < 2; tc++)
                for (int i = sp.Children.Count - 1; i >= 0; i--) {
                    WrapPanel wp = ((sp.Children[i] as TargetPanel).Content as WrapPanel);
                    for (int j = wp.Children.Count - 1; j >= 0; j--) {
                        Thumbnail tmpThumb = wp.Children[j] as Thumbnail;
                        if (find) {
                            if (showSet.Contains(tmpThumb.Photo.ConfigInfo.RA)) {
                                return tmpThumb;
                            }
                        } else {
                            find = curThumb == tmpThumb;
                        }
                    }
                }
            return curThumb;
        }

        /// <summary>
        /// Escape closes the window unless the tags box is being edited. The other shortcuts need
        /// the enabled panel and restart the idle timer. While the tags box has focus, keys go to
        /// it, except Enter and Escape, which move focus away.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Escape && !TagsTextBox.IsKeyboardFocused) {
                this.Close_Click(null, null);
            }
            if (!SlideshowToolPanel.IsEnabled)
                return;

            this.resetTime();
            if (TagsTextBox.IsKeyboardFocused) {
                if (e.Key == Key.Enter || e.Key == Key.Escape) {
                    Keyboard.Focus(this.HideElement);
                }
                return;
            }
            // Enter and Space toggle pause according to which button is visible.
            switch (e.Key) {
                case Key.Enter:
                case Key.Space:
                    if (this.PauseButton.IsVisible)
                        this.Pause_Click(null, null);
                    else
                        this.Play_Click(null, null);
                    e.Handled = true;
                    break;
                case Key.Left:
                case Key.Up:
                    this.Previous_Click(null, null);
                    e.Handled = true;
                    break;
                case Key.Right:
                case Key.Down:
                    this.Next_Click(null, null);
                    e.Handled = true;
                    break;
                case Key.OemPlus:
                case Key.Add:
                    this.AddTime_Click(null, null);
                    this.ViewPanelAndResetTime();
                    e.Handled = true;
                    break;
                case Key.OemMinus:
                case Key.Subtract:
                    this.SubTime_Click(null, null);
                    this.ViewPanelAndResetTime();
                    e.Handled = true;
                    break;
                case Key.S:
                    this.RotateLeft_Click(null, null);
                    e.Handled = true;
                    break;
                case Key.F:
                    this.RotateRight_Click(null, null);
                    e.Handled = true;
                    break;
                // Delete toggles the rating between -1 and 0. D1 to D3 set that rating, or clear
                // it when it is already set, and D0 or Oem3 clear it.
                case Key.Delete:
                    if (this.presentThumb.Photo.ConfigInfo.RA == -1) {
                        this.presentThumb.SetRate(0);
                    } else {
                        this.presentThumb.SetRate(-1);
                    }
                    this.UpdateRateTags();
                    e.Handled = true;
                    break;
                case Key.D0:
                case Key.Oem3:
                    this.presentThumb.SetRate(0);
                    this.UpdateRateTags();
                    e.Handled = true;
                    break;
                case Key.D1:
                    if (this.presentThumb.Photo.ConfigInfo.RA == 1) {
                        this.presentThumb.SetRate(0);
                    } else {
                        this.presentThumb.SetRate(1);
                    }
                    this.UpdateRateTags();
                    e.Handled = true;
                    break;
                case Key.D2:
                    if (this.presentThumb.Photo.ConfigInfo.RA == 2) {
                        this.presentThumb.SetRate(0);
                    } else {
                        this.presentThumb.SetRate(2);
                    }
                    this.UpdateRateTags();
                    e.Handled = true;
                    break;
                case Key.D3:
                    if (this.presentThumb.Photo.ConfigInfo.RA == 3) {
                        this.presentThumb.SetRate(0);
                    } else {
                        this.presentThumb.SetRate(3);
                    }
                    this.UpdateRateTags();
                    e.Handled = true;
                    break;
            }
            // Any handled shortcut restarts the current photo's countdown, so a photo stays up for
            // a full interval after a rating or interval change.
            if (e.Handled) {
                this.lastViewTime = DateTime.Now;
            }
        }
    }
}

/*
 * Shows the about dialog. The constructor makes a flat-tinted copy of the shared logo resource and
 * fills the version and license text according to `Macro.Ver`. Escape, Enter or the close button
 * all close the window. The event view dims this window and opens `EventWindow` modally with the
 * shown version and expiry text as a header, then restores full opacity after that dialog returns.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Zalvovex.Core;

namespace Zalvovex
{
    ///<summary>
    /// AboutWindow.xaml 的交互逻辑
    ///</summary>
    public partial class AboutWindow
    {
        public AboutWindow(Window ownerWindow)
        {
            InitializeComponent();

            // Setting the owner makes the about window belong to the calling window, which is
            // passed in rather than found.
            Owner = ownerWindow;

            #region Product Infomaion
            var logo = System.Windows.Application.Current.Resources["ZalvovexImage"] as BitmapImage;
            // The buffer size is pixel count times whole bytes per pixel, so a 64×64 logo at 32
            // bits per pixel needs 64·64·4 = 16384 bytes. The same width-times-bytes value is used
            // as the row stride for both the copy and the rebuild below.
            var imgBuf = new byte[logo.PixelWidth * logo.PixelHeight * (logo.Format.BitsPerPixel / 8)];
            logo.CopyPixels(imgBuf, logo.PixelWidth * (logo.Format.BitsPerPixel / 8), 0);
            var tColor = (Application.Current.Resources["ButtonBackround"] as System.Windows.Media.SolidColorBrush).Color.R;
            // Each pixel is taken as 4 bytes. Bytes 0, 1 and 2 are set to the red component of the
            // button background, and byte 3 is left as it was. For pixel i = 2 that writes bytes
            // 8, 9 and 10 and keeps byte 11, so the logo becomes one flat shade that keeps its
            // original per-pixel byte 3.
            ParallelHelper.For(0, logo.PixelWidth * logo.PixelHeight, i => imgBuf[i * 4 + 1] = imgBuf[i * 4 + 2] = imgBuf[i * 4] = tColor);
            // The recolored bytes go into a new 96-dpi bitmap in the logo's own format, so the
            // shared resource image is not changed.
            Logo.Source = BitmapSource.Create(logo.PixelWidth, logo.PixelHeight, 96, 96, logo.Format, null, imgBuf, logo.PixelWidth * (logo.Format.BitsPerPixel / 8));
            #endregion

            #region License Infomation
            var timeLeft = Macro.TryExpire - DateTimeOffset.UtcNow;
            // `Duration()` makes the span non-negative, so the day count measures distance from
            // `TryExpire` whether that moment is ahead or already past.
            var leftLic = timeLeft.Duration().Days;
            switch (Macro.Ver)
            {
                case 1: //Express
                    {
                        VersionText.Text = string.Format(System.Globalization.CultureInfo.InvariantCulture, Tool.GetStr("ExpressVer"), Tool.VersionMajor, Tool.VersionMinor);
                        if (!string.IsNullOrWhiteSpace(Macro.UserName))
                            Expires.Text = Tool.GetStr("licensed") + Macro.UserName;
                    } break;
                case 2: //Home
                    {
                        VersionText.Text = string.Format(System.Globalization.CultureInfo.InvariantCulture, Tool.GetStr("HomeVer"), Tool.VersionMajor, Tool.VersionMinor);
                        if (!string.IsNullOrWhiteSpace(Macro.UserName))
                            Expires.Text = Tool.GetStr("licensed") + Macro.UserName;
                    } break;
                case 3: //Professional
                    {
                        VersionText.Text = string.Format(System.Globalization.CultureInfo.InvariantCulture, Tool.GetStr("ProVer"), Tool.VersionMajor, Tool.VersionMinor);
                        if (!string.IsNullOrWhiteSpace(Macro.UserName))
                            Expires.Text = Tool.GetStr("licensed") + Macro.UserName;
                    } break;
                case 4: //Enterprise
                    {
                        VersionText.Text = string.Format(System.Globalization.CultureInfo.InvariantCulture, Tool.GetStr("EntVer"), Tool.VersionMajor, Tool.VersionMinor);
                        // The formatted text from the line above is replaced here. What finally
                        // shows is either "major.minor" or nothing when the major version is "x".
                        VersionText.Text = Tool.VersionMajor + "." + Tool.VersionMinor;
                        if (Tool.VersionMajor.Equals("x"))
                        {
                            VersionText.Text = "";
                        }
                        else
                        {
                            VersionText.Text = Tool.VersionMajor + "." + Tool.VersionMinor;
                        }
                        if (!string.IsNullOrWhiteSpace(Macro.UserName))
                            Expires.Text = Tool.GetStr("licensed") + Macro.UserName;
                    } break;
                // Any version code other than 1–4 is treated as a trial, and the remaining whole
                // days are shown as the expiry text.
                default:
                    {
                        VersionText.Text = string.Format(System.Globalization.CultureInfo.InvariantCulture, Tool.GetStr("TryVer"), Tool.VersionMajor,Tool.VersionMinor);
                        Expires.Text = string.Format(System.Globalization.CultureInfo.InvariantCulture, Tool.GetStr("Expires"), leftLic);
                    } break;
            }

            #endregion
        }

        public void WindowKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape || e.Key == Key.Return)
            {
                // `CloseClick` does not read its arguments, so null is passed for both.
                CloseClick(null, null);
                // Marking the key as handled stops the same key press from also reaching other
                // handlers after the window closes.
                e.Handled = true;
            }
        }

        public void CloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public void ViewEventClick(object sender, RoutedEventArgs e)
        {
            Tool.FastDoubleAnimation(this, OpacityProperty, 0.5, 250);
            // The header goes before the log that EventWindow's constructor has filled in.
            EventWindow eventWindow = new EventWindow(this);
            eventWindow.textBox.Text = string.Format(System.Globalization.CultureInfo.InvariantCulture, "Zalvovex {0}\n{1}\n", VersionText.Text, Expires.Text) + eventWindow.textBox.Text;
            eventWindow.ShowDialog();
            // `ShowDialog` blocks until the event window closes, so full opacity comes back only
            // after it is dismissed.
            Tool.FastDoubleAnimation(this, OpacityProperty, 1, 250);
        }
    }
}

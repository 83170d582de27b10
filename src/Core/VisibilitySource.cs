/*
 * Keeps four standalone UIElement objects whose Visibility acts as a shared switch, each paired
 * with a Binding to that property, so every element bound through one of the Bindings shows or
 * hides along with its switch. Init must run before any Binding is handed out, because every
 * getter returns null until then. Init starts the rate switch Visible and the other three
 * Collapsed.
 */
using System.Windows;
using System.Windows.Data;

namespace Zalvovex.Core {
    /// <summary>
    /// All state is static, so there is one set of switches for the whole application, and the
    /// private constructor keeps the class from being instantiated.
    /// </summary>
    public sealed class VisibilitySource {
        private static UIElement _Rate;
        private static UIElement _ExposureElement;
        private static UIElement _OriginalElement;
        private static UIElement _FileElement;
        private static Binding _RateBind;
        private static Binding _ExposureBind;
        private static Binding _OriginalBind;
        private static Binding _FileBind;

        public static UIElement Rate {
            get {
                return VisibilitySource._Rate;
            }
        }

        public static Binding RateBind {
            get {
                return VisibilitySource._RateBind;
            }
        }
        public static UIElement ExposureElement {
            get {
                return VisibilitySource._ExposureElement;
            }
        }

        public static Binding ExposureBind {
            get {
                return VisibilitySource._ExposureBind;
            }
        }

        public static UIElement OriginalElement {
            get {
                return VisibilitySource._OriginalElement;
            }
        }

        public static Binding OriginalBind {
            get {
                return VisibilitySource._OriginalBind;
            }
        }

        public static UIElement FileElement {
            get {
                return VisibilitySource._FileElement;
            }
        }

        public static Binding FileBind {
            get {
                return VisibilitySource._FileBind;
            }
        }

        private VisibilitySource() {
        }

        public static void Init() {
            // Each of the four pairs is built the same way: the element gets its starting
            // Visibility, then it becomes the Source of a Binding on the path "Visibility".
            VisibilitySource._RateBind = new Binding("Visibility");
            VisibilitySource._Rate = new UIElement();
            VisibilitySource._Rate.Visibility = Visibility.Visible;
            // Source is read through the property getter, which returns the field, so the element
            // must be assigned first; swapping these steps would leave the Binding's source null.
            VisibilitySource._RateBind.Source = VisibilitySource.Rate;
            VisibilitySource._ExposureBind = new Binding("Visibility");
            VisibilitySource._ExposureElement = new UIElement();
            VisibilitySource._ExposureElement.Visibility = Visibility.Collapsed;
            VisibilitySource._ExposureBind.Source = VisibilitySource.ExposureElement;
            VisibilitySource._OriginalBind = new Binding("Visibility");
            VisibilitySource._OriginalElement = new UIElement();
            VisibilitySource._OriginalElement.Visibility = Visibility.Collapsed;
            VisibilitySource._OriginalBind.Source = VisibilitySource.OriginalElement;
            VisibilitySource._FileBind = new Binding("Visibility");
            VisibilitySource._FileElement = new UIElement();
            VisibilitySource._FileElement.Visibility = Visibility.Collapsed;
            VisibilitySource._FileBind.Source = VisibilitySource.FileElement;
        }
    }
}

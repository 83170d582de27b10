using System.Windows;
using System.Windows.Data;

namespace Zalvovex.Core {
    /// <summary>
    /// Holds shared, off-tree UIElements whose Visibility is the single source for every card's
    /// matching row. Changing one element's Visibility shows or hides that row on all thumbnails at
    /// once. Init must run before any Thumbnail binds to these, or the bindings are null.
    /// </summary>
    public sealed class VisiblitySource {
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
                return VisiblitySource._Rate;
            }
        }

        public static Binding RateBind {
            get {
                return VisiblitySource._RateBind;
            }
        }
        public static UIElement ExposureElement {
            get {
                return VisiblitySource._ExposureElement;
            }
        }

        public static Binding ExposureBind {
            get {
                return VisiblitySource._ExposureBind;
            }
        }

        public static UIElement OriginalElement {
            get {
                return VisiblitySource._OriginalElement;
            }
        }

        public static Binding OriginalBind {
            get {
                return VisiblitySource._OriginalBind;
            }
        }

        public static UIElement FileElement {
            get {
                return VisiblitySource._FileElement;
            }
        }

        public static Binding FileBind {
            get {
                return VisiblitySource._FileBind;
            }
        }

        private VisiblitySource() {
        }

        /// <summary>
        /// The rate row starts visible. The exposure, capture-date/tags and file rows start
        /// collapsed. The same Binding instance is shared by every card.
        /// </summary>
        public static void Init() {
            VisiblitySource._RateBind = new Binding("Visibility");
            VisiblitySource._Rate = new UIElement();
            VisiblitySource._Rate.Visibility = Visibility.Visible;
            VisiblitySource._RateBind.Source = VisiblitySource.Rate;
            VisiblitySource._ExposureBind = new Binding("Visibility");
            VisiblitySource._ExposureElement = new UIElement();
            VisiblitySource._ExposureElement.Visibility = Visibility.Collapsed;
            VisiblitySource._ExposureBind.Source = VisiblitySource.ExposureElement;
            VisiblitySource._OriginalBind = new Binding("Visibility");
            VisiblitySource._OriginalElement = new UIElement();
            VisiblitySource._OriginalElement.Visibility = Visibility.Collapsed;
            VisiblitySource._OriginalBind.Source = VisiblitySource.OriginalElement;
            VisiblitySource._FileBind = new Binding("Visibility");
            VisiblitySource._FileElement = new UIElement();
            VisiblitySource._FileElement.Visibility = Visibility.Collapsed;
            VisiblitySource._FileBind.Source = VisiblitySource.FileElement;
        }
    }
}

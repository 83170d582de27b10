/*
 * Declares two interfaces: one applied to a Preset and exposing two strings, one holding an image
 * and a WPF Canvas.
 */
using System.Windows.Controls;

namespace Zalvovex.Core {
    public interface IAct {
        void Apply(Preset preset);
        string ActString { get; }
        string ValueString { get; }
    }

    public interface ISelectable {
        ExactImage SelectableImage { get; set; }
        Canvas ImagePanel { get; set; }
    }
}

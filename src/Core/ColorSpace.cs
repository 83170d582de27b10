/*
 * Serializable enum of color space values, with one grayscale member listed last.
 */
namespace Zalvovex.Core {
    [System.Serializable()]
    public enum ColorSpace {
        UnknownRgb, Raw, Srgb, AdobeRgb, ProRgb,
        // Grayscale
        Gray8
    }
}

/*
 * Enum of four photo object kinds; its default value is Surface.
 */
namespace Zalvovex.Core {
    public enum PhotoObjectType { Surface, BitmapSource, FloatImage, LumHis };
}

/*
 * Enum of three rational-value kinds; its default value is Aperture.
 */
namespace Zalvovex.Core {
    public enum RationalKind { Aperture, FocalLength, Shutter };
}

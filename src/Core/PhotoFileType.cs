/*
 * Enum of photo file kinds; default(PhotoFileType) is Raw, since None is last.
 */
namespace Zalvovex.Core {
    public enum PhotoFileType { Raw, Jpg, Tif ,None}
}

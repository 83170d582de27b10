/*
 * Serializable enum of export formats: JPEG and two TIFF variants.
 */
namespace Zalvovex.Core {
    [System.Serializable()]
    public enum ExportFormat { Jpeg, Tiff8, Tiff16}
}

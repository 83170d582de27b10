/*
 * Enum of eight ratio choices; default is Rfree, with Rcustom last.
 */
namespace Zalvovex.Core {
    public enum RatioType { Rfree, R11, R1618, RpaperA4, R32, R43, R169, Rcustom };
}

/*
 * Delegate type for a void callback that takes an int start and end.
 */
namespace Zalvovex.Core {
    public delegate void ThreadDeleg(int start, int end);
}

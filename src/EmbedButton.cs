using System.Windows.Controls;

namespace Zalvovex
{
    /// <summary>
    /// The button placed inside the export and batch windows; it is a plain Button, like the
    /// program's other buttons.
    /// </summary>
    public class EmbedButton : Button
    {
    }
}

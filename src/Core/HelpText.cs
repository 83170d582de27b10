/*
 * Holds one help string with its position, size, weight and color, and produces the FormattedText
 * and logical-unit origin needed to draw it.
 */
using System.Windows;
using System.Windows.Media;
using System.Globalization;

namespace Zalvovex.Core
{
    /// <summary>
    /// 主界面帮助字符串类
    /// </summary>
    public struct HelpText
    {
        string _cont;
        double _size;
        SolidColorBrush _brush;
        bool _isBold;
        int _x, _y;
        /// <summary>
        /// Builds a new FormattedText on every read, passing the string through Tool.GetStr, using
        /// Segoe UI, and converting the size with Tool.GetLogicSizeDouble; bold applies to the
        /// whole text.
        /// </summary>
        public FormattedText Text
        {
            get
            {
                FormattedText formattedText = new FormattedText(Tool.GetStr(_cont), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), Tool.GetLogicSizeDouble(_size), _brush);
                if (_isBold)
                    formattedText.SetFontWeight(FontWeights.Bold);
                return formattedText;
            }
        }
        /// <summary>
        /// 获取字符串左上角坐标（已转换过逻辑系统）
        /// </summary>
        public Point TextPoint { get { return new Point(Core.Tool.GetLogicSize(_x), Core.Tool.GetLogicSize(_y)); } }
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="cont">字符串内容</param>
        /// <param name="x">左上角x坐标</param>
        /// <param name="y">左上角y坐标</param>
        /// <param name="size">字体大小</param>
        /// <param name="isBold">是否加粗</param>
        /// <param name="red">字符串颜色red值</param>
        /// <param name="green">字符串颜色green值</param>
        /// <param name="blue">字符串颜色blue值</param>
        public HelpText(string cont, int x, int y, double size, bool isBold, byte red, byte green, byte blue)
        {
            _cont = cont;
            _size = size;
            _brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
            // Frozen so the brush cannot change and can be used from any thread, which lets copies
            // of the struct share it.
            _brush.Freeze();
            _x = x;
            _y = y;
            _isBold = isBold;
        }
    }
}

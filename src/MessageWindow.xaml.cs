using System.Windows;

namespace Zalvovex
{
    /// <summary>
    /// MessageWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MessageWindow : Window
    {
        /// <summary>
        /// Owner is set so the window belongs to the given window.
        /// </summary>
        public MessageWindow(Window ownerWindow)
        {
            InitializeComponent();
            Owner = ownerWindow;
        }

        /// <summary>
        /// The text shown above the OK button.
        /// </summary>
        public string Message
        {
            get { return MessageText.Text; }
            set { MessageText.Text = value; }
        }

        private void OkClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

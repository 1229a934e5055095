using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace WyWpfCtrlLib
{
    /// <summary>
    /// 链接样式的文字按钮，鼠标左键单击时引发 MouseLeftButtonClick。
    /// </summary>
    public class WyLinkButton : TextBlock
    {
        public static readonly RoutedEvent MouseLeftButtonClickEvent = EventManager.RegisterRoutedEvent(
            "MouseLeftButtonClick", RoutingStrategy.Bubble, typeof(MouseButtonEventHandler), typeof(WyLinkButton));

        public event MouseButtonEventHandler MouseLeftButtonClick
        {
            add { AddHandler(MouseLeftButtonClickEvent, value); }
            remove { RemoveHandler(MouseLeftButtonClickEvent, value); }
        }

        public WyLinkButton()
        {
            this.Foreground = Brushes.Blue;
            this.TextDecorations = System.Windows.TextDecorations.Underline;
            this.Cursor = Cursors.Hand;
            this.Margin = new Thickness(4, 0, 4, 0);
        }

        // 按下时不标记为已处理，所在的列表项仍会被选中，单击处理程序读取的是选中项
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            MouseButtonEventArgs args = new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, MouseButton.Left);
            args.RoutedEvent = MouseLeftButtonClickEvent;
            RaiseEvent(args);
        }
    }
}

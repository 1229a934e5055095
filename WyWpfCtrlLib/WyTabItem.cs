using System;
using System.Windows;
using System.Windows.Controls;

namespace WyWpfCtrlLib
{
    /// <summary>
    /// 转换页的选项卡，标题中带关闭按钮，单击时引发 CloseClick。
    /// </summary>
    public class WyTabItem : TabItem
    {
        public event RoutedEventHandler CloseClick;

        protected override void OnHeaderChanged(object oldHeader, object newHeader)
        {
            base.OnHeaderChanged(oldHeader, newHeader);
            if (newHeader is StackPanel)
            {
                return;
            }
            StackPanel sp = new StackPanel();
            sp.Orientation = Orientation.Horizontal;
            TextBlock tb = new TextBlock();
            tb.Text = Convert.ToString(newHeader);
            sp.Children.Add(tb);
            Button btnClose = new Button();
            btnClose.Content = "×";
            btnClose.Margin = new Thickness(6, 0, 0, 0);
            btnClose.Click += delegate(object sender, RoutedEventArgs e)
            {
                if (CloseClick != null)
                {
                    CloseClick(this, e);
                }
            };
            sp.Children.Add(btnClose);
            this.Header = sp;
        }
    }
}

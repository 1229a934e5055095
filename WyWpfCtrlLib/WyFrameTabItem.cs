using System.Windows.Controls;

namespace WyWpfCtrlLib
{
    /// <summary>
    /// 主窗口的选项卡，其内容为承载页面的 Frame。
    /// </summary>
    public class WyFrameTabItem : TabItem
    {
    }
}

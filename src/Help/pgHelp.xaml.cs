using System.Windows.Controls;

namespace DynamicSite2Html.Help
{
    /// <summary>
    /// 帮助页，只显示内容。
    /// </summary>
    public partial class pgHelp : Page
    {
        public pgHelp()
        {
            InitializeComponent();
        }
    }
}

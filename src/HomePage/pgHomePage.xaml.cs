using System.Windows.Controls;

namespace DynamicSite2Html.HomePage
{
    /// <summary>
    /// 首页，只显示内容。
    /// </summary>
    public partial class pgHomePage : Page
    {
        public pgHomePage()
        {
            InitializeComponent();
        }
    }
}

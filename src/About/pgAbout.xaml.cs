/*
 * Code-behind for the About page; its constructor only loads the content defined in the XAML
 * markup through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using WyWpfCtrlLib;
using System.Windows.Markup;

namespace DynamicSite2Html.About
{
    /// <summary>
    /// pgAbout.xaml 的交互逻辑
    /// </summary>
    public partial class pgAbout : Page
    {
        public pgAbout()
        {
            InitializeComponent();
        }
    }
}

/*
 * Page that only loads its XAML layout and has no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;

using System.Windows.Threading;
namespace DynamicSite2Html.WebMasterTool
{
    public partial class pgWebMasterTool : Page
    {
        public pgWebMasterTool()
        {
            InitializeComponent();
        }
    }
}

/*
 * Hosts the options area, where each button loads one settings page into the frmWorkArea frame and
 * then marks its own ellipse as active through ChangeFocus. Pages that have parameterless
 * constructors are reached by URI navigation. The add-site and site-list pages are built in code
 * so they can receive the main window, and the site list also gets the frame. The site list page
 * is kept in psl so that InitSiteList can ask it to reload its list.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using LANTANIA.ERL.Common;
using System.Windows.Media;
using LANTANIA.BLLFactory;
using LANTANIA.IBLL;

namespace DynamicSite2Html.Option
{
    /// <summary>
    /// pgOption.xaml 的交互逻辑
    /// </summary>
    public partial class pgOption : Page
    {
        private wndMain MainWindow;
        /// <summary>
        /// Set only when the site list button is clicked, and replaced by a new page on each click;
        /// it stays null until then, which InitSiteList checks.
        /// </summary>
        private pgSiteList psl;

        public pgOption(wndMain MainWindow)
        {
            InitializeComponent();
            this.MainWindow = MainWindow;
        }

        #region 公有方法

        public void InitSiteList()
        {
            // Does nothing if the site list has never been opened in this options area.
            if (psl != null)
            {
                psl.InitSiteList();
            }
        }

        #endregion

        #region 事件处理

        private void btnSystemPassword_Click(object sender, RoutedEventArgs e)
        {
            frmWorkArea.Navigate(new Uri("/Option/pgSystemPassword.xaml",UriKind.Relative));
            ChangeFocus(ellSysPwd);
          }

        private void btnAddSite_Click(object sender, RoutedEventArgs e)
        {
            frmWorkArea.Content = new pgAddSite(MainWindow);
            ChangeFocus(ellAddSite);
        }

        private void btnLocalDirectory_Click(object sender, RoutedEventArgs e)
        {
            frmWorkArea.Navigate(new Uri("/Option/pgLocalDirectory.xaml",UriKind.Relative));
            ChangeFocus(ellLocalDir);
        }

        private void btnRestoreDefault_Click(object sender, RoutedEventArgs e)
        {
            frmWorkArea.Navigate(new Uri("/Option/pgRestoreDefault.xaml",UriKind.Relative));
            ChangeFocus(ellRestoreDef);
            
        }

        private void btnSiteList_Click(object sender, RoutedEventArgs e)
        {
            psl = new pgSiteList(frmWorkArea,MainWindow);
            frmWorkArea.Content = psl;
            ChangeFocus(ellSiteList);
        }

        #endregion

        #region 私有方法

        /// <summary>
        /// Paints all five ellipses with the inactive color and then the given one with the active
        /// color, so exactly one marker stands out; an ellipse added to the page must also be
        /// listed here, or it keeps its old fill.
        /// </summary>
        private void ChangeFocus(System.Windows.Shapes.Ellipse ActiveEll)
        {
            SolidColorBrush UnactiveBrush = 
                new SolidColorBrush(Color.FromRgb(66, 161, 226));
            SolidColorBrush ActiveBrush = 
                new SolidColorBrush(Color.FromRgb(252, 150, 54));

            ellSysPwd.Fill = UnactiveBrush;
            ellAddSite.Fill = UnactiveBrush;
            ellSiteList.Fill = UnactiveBrush;
            ellLocalDir.Fill = UnactiveBrush;
            ellRestoreDef.Fill = UnactiveBrush;

            ActiveEll.Fill = ActiveBrush;

        }

        #endregion
    }
}

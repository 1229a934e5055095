/*
 * Lists the stored sites and opens the selected site's home or admin address in the embedded
 * browser. On Loaded the page reads the sites from storage and copies only the name, home page and
 * admin page into SiteItem objects bound to the list view. The two link handlers then work from
 * whatever item is currently selected.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WyWpfCtrlLib;
using LANTANIA.BLLFactory;
using LANTANIA.ERL;
using LANTANIA.ERL.Common;
using WySite;

namespace DynamicSite2Html
{
    /// <summary>
    /// Observable collection used as the list view's items source; it adds no members of its own.
    /// </summary>
    public class SiteSummaryList : ObservableCollection<SiteItem> { }

    /// <summary>
    /// pgSite.xaml 的交互逻辑
    /// </summary>
    public partial class pgSite : Page
    {
        public pgSite()
        {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            SiteInfoList siteinfo = BLLServiceProvider.GetBLLSiteInfo().GetSiteInfoList(0, 0, null, null, null);
            // A new collection is built each time the page loads, so the view shows what storage
            // holds at that moment instead of adding to the earlier items.
            SiteSummaryList siteitemList = new SiteSummaryList();
            foreach (Site_SiteInfo item in siteinfo)
            {
                SiteItem siteitem = new SiteItem();

                siteitem.HomePage = item.HomePage;
                siteitem.AdminPage = item.AdminPage;
                siteitem.SiteName = item.SiteName;

                siteitemList.Add(siteitem);
            }
            lvSite.ItemsSource = siteitemList;
        }

        private void WyLinkButton_MouseLeftButtonClick(object sender, MouseButtonEventArgs e)
        {
            if (lvSite.SelectedItem == null) { return; }
            SiteItem item = lvSite.SelectedItem as SiteItem;
            Uri uri = new Uri(SiteConverter.BLANK_PAGE);
            // Only an absolute address navigates; a bare host name with no scheme fails TryCreate
            // and leaves the browser on its current page.
            if (Uri.TryCreate(item.HomePage, UriKind.Absolute, out uri))
            {
                wbSite.Navigate(uri);
            }
        }

        private void WyLinkButton_MouseLeftButtonClick_1(object sender, MouseButtonEventArgs e)
        {
            if (lvSite.SelectedItem == null) { return; }
            SiteItem item = lvSite.SelectedItem as SiteItem;
            Uri uri = new Uri(SiteConverter.BLANK_PAGE);
            // The admin address follows the same rule: without an absolute URI, nothing navigates.
            if (Uri.TryCreate(item.AdminPage, UriKind.Absolute, out uri))
            {
                wbSite.Navigate(uri);
            }
        }
    }
}

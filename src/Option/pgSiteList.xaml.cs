/*
 * Shows every configured site with its registration status and offers add, edit, delete, register
 * and refresh actions. Registration flags are read from the converter page's htAuthority table.
 * Actions move to other pages by replacing the hosting Frame's content. Edit and delete first ask
 * the converter page whether the site has an attached conversion page and refuse if so. A
 * successful delete also clears the site's local folders and refreshes both the converter list and
 * this one; refresh starts a new authorization round on the converter page.
 */
using System;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using System.Collections.ObjectModel;

using LANTANIA.ERL;
using LANTANIA.ERL.Common;
using WyWpfCtrlLib;
using WySite;

namespace DynamicSite2Html.Option
{
    public partial class pgSiteList : Page
    {
        /// <summary>
        /// Frame hosting this page; moving to another option page replaces its Content.
        /// </summary>
        private Frame parent;
        private wndMain MainWindow;
        public pgSiteList(Frame parent, wndMain MainWindow)
        {
            InitializeComponent();
            this.parent = parent;
            this.MainWindow = MainWindow;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            InitSiteList();
        }

        public void InitSiteList()
        {
            SiteDisplayInfoCollection SDIC = new SiteDisplayInfoCollection();
            LANTANIA.IBLL.IBLLSiteInfo ibsi = LANTANIA.BLLFactory.BLLServiceProvider.GetBLLSiteInfo();
            SiteInfoList sil = ibsi.GetSiteInfoList();

            SiteItem si;
            bool bRegistered;

            SiteDisplayInfo SDI;
            foreach (Site_SiteInfo item_si in sil)
            {
                si = new SiteItem();
                si.Id = item_si.Id;
                si.SiteName = item_si.SiteName;
                si.HomePage = item_si.HomePage;
                si.Authority = item_si.Authority;
                si.AdminPage = item_si.AdminPage;
                si.WorkPath = item_si.LocalWorkPath;
                si.HtmlPath = item_si.LocalHtmlPath;
                si.FtpAddress = item_si.FtpAddress;
                si.FtpUsername = item_si.FtpUsername;
                si.FtpPassword = item_si.FtpPassword;
                si.RemoteSitePathAsLocal = item_si.RemoteSitePathAsLocal;
                si.dbTableName = item_si.DbTableName;

                // Registration comes from the converter page's table through the same ToString and
                // bool.TryParse round trip. When the authority is absent, or its entry is null,
                // IsRegistered keeps the value a new SiteItem starts with.
                if (MainWindow.FrameConverterPage.htAuthority != null &&
                    MainWindow.FrameConverterPage.htAuthority.Contains(si.Authority) &&
                    MainWindow.FrameConverterPage.htAuthority[si.Authority] != null)
                {
                    bRegistered = false;

                    if (bool.TryParse(MainWindow.FrameConverterPage.htAuthority[si.Authority].ToString(), out bRegistered))
                    {
                        si.IsRegistered = bRegistered;
                    }
                }

                // The flag is copied into the row object here, so the shown text only changes when
                // the list is rebuilt.
                SDI = new SiteDisplayInfo(si, si.IsRegistered);
                SDIC.Add(SDI);
            }
            // Assigning a new collection replaces the whole list at once.
            this.lvSite.ItemsSource = SDIC;

            // Re-enables the refresh button that btnRefereshRegStatus_Click disabled.
            this.btnRefereshRegStatus.IsEnabled = true;
        }

        private void dtUpdate_MouseLeftButtonClick(object sender, MouseButtonEventArgs e)
        {
            if (this.lvSite.SelectedItem == null) { return; }
            // The selected row is a SiteDisplayInfo; the SiteItem inside it carries the site data.
            SiteItem si = ((SiteDisplayInfo)this.lvSite.SelectedItem).si;

            #region 判断转换窗体是否打开;若打开,则提示,若未打开则修改都修改
            if (MainWindow.FrameConverterPage.SiteInUse(si.Id))
            {
                MessageBox.Show("当前网站有关联的转换页，请把转换页关闭后再修改。");
                return;
            }
            #endregion

            // Copies the selected site's fields into a record for the update page, which then
            // replaces this page in the Frame.
            Site_SiteInfo info = new Site_SiteInfo();
            info.Id = si.Id;
            info.SiteName = si.SiteName;
            info.HomePage = si.HomePage;
            info.AdminPage = si.AdminPage;
            info.FtpAddress = si.FtpAddress;
            info.FtpUsername = si.FtpUsername;
            info.FtpPassword = si.FtpPassword;
            info.LocalWorkPath = si.WorkPath;
            info.LocalHtmlPath = si.HtmlPath;
            info.RemoteSitePathAsLocal = si.RemoteSitePathAsLocal;

            this.parent.Content = new pgUpdateSite(this.parent, info, this.MainWindow);
        }

        private void dtDelete_MouseLeftButtonClick(object sender, MouseButtonEventArgs e)
        {
            if (this.lvSite.SelectedItem == null) { return; }
            SiteItem si = ((SiteDisplayInfo)this.lvSite.SelectedItem).si;

            #region 判断转换窗体是否打开;若打开,则提示,若未打开则修改都修改
            if (MainWindow.FrameConverterPage.SiteInUse(si.Id))
            {
                MessageBox.Show("当前网站有关联的转换页，请把转换页关闭后再删除。");
                return;
            }
            #endregion

            if (MessageBox.Show("确定要删除网站 " + si.SiteName + " 吗？", "删除网站", MessageBoxButton.OKCancel, MessageBoxImage.Exclamation) == MessageBoxResult.Cancel)
            {
                return;
            }

            #region 删除网站
            // The delete condition is a single match on the site's Id column.
            QueryValue value = new QueryValue();

            QueryValueInfo qvi = new QueryValueInfo(Site_SiteInfo.ColumnName.Id, si.Id);
            value.Add(qvi);

            OperationResult or = LANTANIA.BLLFactory.BLLServiceProvider.GetBLLSiteInfo().Delete(value);
            #endregion

            #region 清空文件及目录
            // Folder cleanup and list refreshes run only when the service reports success.
            // Otherwise the service's message is shown and nothing on disk is touched.
            if (or.bStatus)
            {
                try
                {
                    SiteConverter.ClearPath(new DirectoryInfo(si.WorkPath), true);
                    SiteConverter.ClearPath(new DirectoryInfo(si.HtmlPath), true);

                    string path = LANTANIA.BLLFactory.BLLServiceProvider.GetBLLOption().GetLocalWorkPath();
                    // The authority folder sits under the local work path with each ':' replaced
                    // by '#'. For example, authority "site.test:8080" maps to "<work
                    // path>\site.test#8080".
                    DirectoryInfo dirAuthority = new DirectoryInfo(path + "\\" + si.Authority.Replace(':', '#'));                    
                    // The folder is removed only when no files or subfolders remain in it after
                    // the clears above.
                    if (dirAuthority.Exists && dirAuthority.GetFiles().Length == 0 && dirAuthority.GetDirectories().Length == 0)
                    {
                        dirAuthority.Delete();
                    }
                }
                catch (Exception ex)
                {
                    ///删除文件或目录并不需阻断删除网站的流程
                }

                // The converter list is rebuilt as well, so it no longer offers the deleted site.
                MainWindow.FrameConverterPage.InitSiteList();
                InitSiteList();
                MessageBox.Show("删除网站 " + si.SiteName + " 成功！");
            }
            else
            {
                MessageBox.Show(or.strMessage);
            }
            #endregion
        }

        private void dtRegister_MouseLeftButtonClick(object sender, MouseButtonEventArgs e)
        {
            if (this.lvSite.SelectedItem == null) { return; }
            SiteItem si = ((SiteDisplayInfo)this.lvSite.SelectedItem).si;
            // Already registered sites are turned away; others open the register page with the
            // site name and authority.
            if (si.IsRegistered)
            {
                MessageBox.Show("该网站已注册"); return;
            }

            this.parent.Content = new pgSiteRegister(si.SiteName, si.Authority);
        }

        private void btnAddSite_Click(object sender, RoutedEventArgs e)
        {
            this.parent.Content = new pgAddSite(this.MainWindow);
        }

        private void btnRefereshRegStatus_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled until InitSiteList runs again and re-enables it.
            btnRefereshRegStatus.IsEnabled = false;
            MainWindow.FrameConverterPage.InitAuthorityList();
        }

        private void lvSite_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }
    }

    /// <summary>
    /// Row object for the site list. It keeps the SiteItem for the actions and exposes registration
    /// as display text.
    /// </summary>
    class SiteDisplayInfo
    {
        public SiteDisplayInfo(SiteItem si,bool IsRegistered)
            {
                _si = si;
                _IsRegistered = IsRegistered;
            }

        private SiteItem _si;
        public SiteItem si
            {
                get{ return _si;}
                set{ _si = value;}
            }

        private bool _IsRegistered;
        /// <summary>
        /// Read-only text: "是" for a registered site, "否" otherwise.
        /// </summary>
        public string IsRegistered
        {
            get{if(_IsRegistered){ return "是";} else {return "否";}}
        }
    }

    /// <summary>
    /// ObservableCollection notifies the bound ListView of items added to it.
    /// </summary>
    class SiteDisplayInfoCollection : System.Collections.ObjectModel.ObservableCollection<SiteDisplayInfo>
    {
        public SiteDisplayInfoCollection()
            : base()
        { }
    }
}

/*
 * Edits an existing site record. The constructor copies the passed site into the private ssi
 * instance, Page_Loaded fills the inputs from it, and btnOK_Click checks the inputs and sends
 * every editable column, keyed by the stored Id, to the site service's Update. The verify and
 * FTP-test buttons only colour status labels, while VerifyHomepage and VerifyAdminPage also return
 * the parsed Uri, or null, for btnOK_Click to use. Typing a home page recomputes the Html and work
 * directories under RootWorkPath from the URL's authority. After a successful update the converter
 * page's site list is refreshed and the hosting Frame switches to the site list page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WySite;

namespace DynamicSite2Html.Option
{
    /// <summary>
    /// 页面中的控件如果没有指定字体，那么，在使用时将自动获取其父对象的字体信息，当前Page中有些控件没有指定，是为了使用默认字体。
    /// 
    /// 这个类的功能：
    /// 检验修改的信息的合法性，并发送给BLLSiteInfo的Update函数使修改信息生效。
    /// </summary>
    public partial class pgUpdateSite : Page
    {
        /// <summary>
        /// Frame hosting this page; when it is non-null, a successful update replaces its content
        /// with the site list page.
        /// </summary>
        private Frame parent;
        /// <summary>
        /// Main window, used to ask its converter page whether this site is in use and to refresh
        /// that page's site list after an update.
        /// </summary>
        private wndMain MainWindow;
        /// <summary>
        /// 修改指定网站，参数传进要修改的指定网站信息
        /// </summary>
        /// <param name="SiteInfo">要修改的网站信息</param>
        public pgUpdateSite(Frame parent, LANTANIA.ERL.Site_SiteInfo SiteInfo, wndMain MainWindow)
        {
            InitializeComponent();
            this.parent = parent;
            this.MainWindow = MainWindow;
            // 保存参数信息
            ssi.Id = SiteInfo.Id;
            ssi.SiteName = SiteInfo.SiteName;
            ssi.HomePage = SiteInfo.HomePage;
            ssi.Authority = SiteInfo.Authority;
            ssi.AdminPage = SiteInfo.AdminPage;
            ssi.FtpAddress = SiteInfo.FtpAddress;
            ssi.FtpUsername = SiteInfo.FtpUsername;
            ssi.FtpPassword = SiteInfo.FtpPassword;
            ssi.LocalWorkPath = SiteInfo.LocalWorkPath;
            ssi.LocalHtmlPath = SiteInfo.LocalHtmlPath;
            ssi.RemoteSitePathAsLocal = SiteInfo.RemoteSitePathAsLocal;
        }

        /// <summary>
        /// Holds the original values: Page_Loaded shows them and btnOK_Click keys the update on its
        /// Id.
        /// </summary>
        LANTANIA.ERL.Site_SiteInfo ssi = new LANTANIA.ERL.Site_SiteInfo();

        // 获取工作根目录
        string RootWorkPath = LANTANIA.BLLFactory.BLLServiceProvider.GetBLLOption().GetLocalWorkPath();

        // 初始化各项输入控件为原网站设置。
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            txtSiteName.Text = ssi.SiteName;
            txtSiteHomePage.Text = ssi.HomePage;
            txtAdminPage.Text = ssi.AdminPage;
            txtFtpAddress.Text = ssi.FtpAddress;
            txtFtpUsername.Text = ssi.FtpUsername;
            pwdFtp.Password = ssi.FtpPassword;
            // These two paths are assigned after the home page text, so the stored paths replace
            // any paths that the text-change handler derived from that text.
            txtWorkDirectory.Text = ssi.LocalWorkPath;
            txtHtmlDirectory.Text = ssi.LocalHtmlPath;
            txtRemoteSitePathAsLocal.Text = ssi.RemoteSitePathAsLocal;
        }

        /// <summary>
        /// 验证首页地址的有效性
        /// </summary>
        /// <param name="homepage">要验证的首页地址</param>
        /// <returns>如果输入合法则返回 URI，否则返回 null。</returns>
        private Uri VerifyHomepage(string homepage)
        {
            Uri homepageUri = null;
            Uri uri = new Uri(SiteConverter.BLANK_PAGE);
            // 测试是否是有效的双前缀的完整 URI，如 http://zh.wikipedia.org/wiki/URI
            if (Uri.IsWellFormedUriString(homepage, UriKind.Absolute) && Uri.TryCreate(homepage, UriKind.Absolute, out uri) && uri.Authority != string.Empty)
            {
                if (LANTANIA.BLLFactory.BLLServiceProvider.GetBLLSiteInfo().ExistsOther(uri.Authority, ssi.Id))
                {
                    lblHomepageStatus.Foreground = Brushes.Red;
                    lblHomepageStatus.Content = "已有此域名的网站";
                }
                else
                {
                    lblHomepageStatus.Foreground = Brushes.Green;
                    lblHomepageStatus.Content = "此首页地址可用";
                    homepageUri = uri;
                }
            }
            else // 转换为完整URI测试。
            {
                string strHomepage = SiteConverter.HTTP_PROTOCOL + homepage;
                if (Uri.IsWellFormedUriString(strHomepage, UriKind.Absolute) && Uri.TryCreate(strHomepage, UriKind.Absolute, out uri) && uri.Authority != string.Empty)
                {
                    if (LANTANIA.BLLFactory.BLLServiceProvider.GetBLLSiteInfo().ExistsOther(uri.Authority, ssi.Id))
                    {
                        lblHomepageStatus.Foreground = Brushes.Red;
                        lblHomepageStatus.Content = "已有此域名的网站";
                    }
                    else
                    {
                        lblHomepageStatus.Foreground = Brushes.Green;
                        lblHomepageStatus.Content = "此首页地址可用";
                        homepageUri = uri;
                    }
                }
                else
                {
                    lblHomepageStatus.Foreground = Brushes.Red;
                    lblHomepageStatus.Content = "无效首页地址";
                }
            }
            // Null means either an unparsable address or a domain that is already taken; the label
            // shows which.
            return homepageUri;
        }

        // 验证后台地址的有效性
        private Uri VerifyAdminPage(string adminpage)
        {
            // Unlike the home page check, no authority or duplicate test is made here. Any address
            // that parses as absolute, directly or after prefixing, is accepted.
            Uri adminpageUri = null;
            Uri uri = new Uri(SiteConverter.BLANK_PAGE);
            // 测试是否是有效的双前缀的完整 URI，如： http://www.example.com/admin/index.html
            if (Uri.IsWellFormedUriString(adminpage, UriKind.Absolute) && Uri.TryCreate(adminpage, UriKind.Absolute, out uri))
            {
                lblAdminPageStatus.Foreground = Brushes.Green;
                lblAdminPageStatus.Content = "后台首页地址可用";
                adminpageUri = uri;
            }
            else // 转换为完整后台首页地址测试。
            {
                string strAdminUrl = SiteConverter.HTTP_PROTOCOL + adminpage;
                if (Uri.IsWellFormedUriString(strAdminUrl, UriKind.Absolute) && Uri.TryCreate(strAdminUrl, UriKind.Absolute, out uri))
                {
                    lblAdminPageStatus.Foreground = Brushes.Green;
                    lblAdminPageStatus.Content = "后台首页地址可用";
                    adminpageUri = uri;
                }
                else
                {
                    lblAdminPageStatus.Foreground = Brushes.Red;
                    lblAdminPageStatus.Content = "无效后台首页地址";
                }
            }
            return adminpageUri;
        }

        // 验证网站首页地址并显示结果
        private void btnVerifyHomepage_Click(object sender, RoutedEventArgs e)
        {
            VerifyHomepage(txtSiteHomePage.Text);
        }

        // 验证后台地址并显示结果
        private void btnVerifyAdminPage_Click(object sender, RoutedEventArgs e)
        {
            VerifyAdminPage(txtAdminPage.Text);
        }

        // 验证 Ftp，用户名，密码的有效性
        private void btnTestFtp_Click(object sender, RoutedEventArgs e)
        {
            // The result only colours lblFtpStatus; btnOK_Click does not require this test to
            // pass.
            if (FtpClient.IsValid(txtFtpAddress.Text, txtFtpUsername.Text, pwdFtp.Password))
            {
                lblFtpStatus.Foreground = Brushes.Green;
                lblFtpStatus.Content = "有效 Ftp 地址";
            }
            else
            {
                lblFtpStatus.Foreground = Brushes.Red;
                lblFtpStatus.Content = "无效 Ftp 地址";
            }
        }

        // 用户选择 Html 文件夹
        private void btnBrowseHtmlDirectory_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog FolderBrowser = new System.Windows.Forms.FolderBrowserDialog();
            //设置可以创建文件夹
            FolderBrowser.ShowNewFolderButton = true;
            FolderBrowser.ShowDialog();
            // A cancelled dialog leaves SelectedPath empty, so the empty check keeps the current
            // directory text.
            string strSelectedPath = FolderBrowser.SelectedPath;
            if (strSelectedPath != string.Empty)
            {
                txtHtmlDirectory.Text = strSelectedPath;
            }
        }


        //  修 改，验证预测要修改的信息的合法性，合法则发送给BLLSiteInfo的Update函数使改变生效
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // 如果正在使用，则退出操作
            if (MainWindow.FrameConverterPage.SiteInUse(ssi.Id))
            {
                // Checked before any validation, so nothing is changed while a converter page
                // still uses this site's Id.
                MessageBox.Show("当前网站有关联的转换页，请把转换页关闭后再修改。");
                return;
            }

            // 判断网站名的合法性
            if (txtSiteName.Text == string.Empty)
            {
                lblOperationStatus.Foreground = Brushes.Red;
                lblOperationStatus.Content = "请输入网站名";
                return;
            }
            // 判断网站首页地址的合法性
            Uri uri = VerifyHomepage(txtSiteHomePage.Text);
            // VerifyHomepage has already set lblHomepageStatus, so the user also sees why the
            // address was rejected.
            if (uri == null)
            {
                lblOperationStatus.Foreground = Brushes.Red;
                lblOperationStatus.Content = "请输入有效的首页地址";
                return;
            }
            // 检查 Ftp 地址的有效性
            if (FtpClient.IsLocalServer(txtFtpAddress.Text) && txtRemoteSitePathAsLocal.Text == string.Empty)
            {
                // When FtpClient.IsLocalServer reports the FTP address as local, an empty local
                // root path stops the update.
                lblOperationStatus.Foreground = Brushes.Red;
                lblOperationStatus.Content = "在 FTP 服务器本地运行要设置本地 FTP 主目录";
                return;
            }
            // 判断 Html 网页目录
            try
            {
                // Only the length is limited here, by the constant pgAddSite defines, so both
                // pages share one bound.
                if (txtHtmlDirectory.Text.Length > pgAddSite.MAX_HTML_PATH_LENGTH)
                {
                    lblOperationStatus.Foreground = Brushes.Red;
                    lblOperationStatus.Content = "目录名的长度大于" + pgAddSite.MAX_HTML_PATH_LENGTH.ToString() + "个字符";
                    return;
                }
            }
            catch (Exception)
            {
                lblOperationStatus.Foreground = Brushes.Red;
                lblOperationStatus.Content = "无效目录名";
                return;
            }
            // 判断后台首页地址的合法性，如果后台首业地址非法则使用输入的原文作为后台首页地址
            string strAdminPage = txtAdminPage.Text;
            Uri adminpageUri = VerifyAdminPage(txtAdminPage.Text);
            if (adminpageUri != null)
            {
                strAdminPage = adminpageUri.AbsoluteUri;
            }
            // 构建更新项
            LANTANIA.ERL.Common.ColValList
                cvlUpdate = new LANTANIA.ERL.Common.ColValList();
            // Every editable column is written, changed or not. Authority and HomePage come from
            // the parsed home page Uri rather than from the raw text.
            LANTANIA.ERL.Common.ColValPair
                pair = new LANTANIA.ERL.Common.ColValPair(LANTANIA.ERL.Site_SiteInfo.ColumnName.SiteName, txtSiteName.Text);
            cvlUpdate.Add(pair);

            pair = new LANTANIA.ERL.Common.ColValPair(LANTANIA.ERL.Site_SiteInfo.ColumnName.Authority, uri.Authority);
            cvlUpdate.Add(pair);

            pair = new LANTANIA.ERL.Common.ColValPair(LANTANIA.ERL.Site_SiteInfo.ColumnName.HomePage, uri.AbsoluteUri);
            cvlUpdate.Add(pair);

            pair = new LANTANIA.ERL.Common.ColValPair(LANTANIA.ERL.Site_SiteInfo.ColumnName.AdminPage, strAdminPage);
            cvlUpdate.Add(pair);

            pair = new LANTANIA.ERL.Common.ColValPair(LANTANIA.ERL.Site_SiteInfo.ColumnName.FtpAddress, txtFtpAddress.Text);
            cvlUpdate.Add(pair);

            pair = new LANTANIA.ERL.Common.ColValPair(LANTANIA.ERL.Site_SiteInfo.ColumnName.FtpUsername, txtFtpUsername.Text);
            cvlUpdate.Add(pair);

            pair = new LANTANIA.ERL.Common.ColValPair(LANTANIA.ERL.Site_SiteInfo.ColumnName.FtpPassword, pwdFtp.Password);
            cvlUpdate.Add(pair);

            pair = new LANTANIA.ERL.Common.ColValPair(LANTANIA.ERL.Site_SiteInfo.ColumnName.LocalWorkPath, RootWorkPath + @"\" + uri.Authority.Replace(':', '#') + @"\Dynamic");
            cvlUpdate.Add(pair);

            pair = new LANTANIA.ERL.Common.ColValPair(LANTANIA.ERL.Site_SiteInfo.ColumnName.LocalHtmlPath, txtHtmlDirectory.Text);
            cvlUpdate.Add(pair);

            pair = new LANTANIA.ERL.Common.ColValPair(LANTANIA.ERL.Site_SiteInfo.ColumnName.RemoteSitePathAsLocal, txtRemoteSitePathAsLocal.Text);
            cvlUpdate.Add(pair);

            // 构建查询项
            LANTANIA.ERL.Common.QueryValue
                qvQueryId = new LANTANIA.ERL.Common.QueryValue();
            // Limits the update to rows whose Id equals the Id given to the constructor.
            LANTANIA.ERL.Common.QueryValueInfo
                qvi = new LANTANIA.ERL.Common.QueryValueInfo(LANTANIA.ERL.Site_SiteInfo.ColumnName.Id, ssi.Id);
            qvQueryId.Add(qvi);

            // 执行更新
            LANTANIA.IBLL.IBLLSiteInfo BLLSiteInfo = LANTANIA.BLLFactory.BLLServiceProvider.GetBLLSiteInfo();
            LANTANIA.ERL.Common.OperationResult or = BLLSiteInfo.Update(cvlUpdate, qvQueryId);
            // On failure the service's message is shown and the page stays open for correction.
            if (!or.bStatus)    // 更新失败
            {
                lblOperationStatus.Foreground = Brushes.Red;
                lblOperationStatus.Content = or.strMessage;
            }
            else
            {
                // On success the converter page reloads its site list so that it sees the new
                // values. The user is then told and, if a Frame was given, sent back to the site
                // list.
                lblOperationStatus.Foreground = Brushes.Green;
                lblOperationStatus.Content = "修改网站成功！";
                // 刷新转换页
                MainWindow.FrameConverterPage.InitSiteList();
                MessageBox.Show("修改网站成功！");

                if (parent != null)
                {
                    parent.Content = new pgSiteList(parent, MainWindow);
                }
            }
        }

        // 设置本地 ftp 主目录（当服务器在本机中）
        private void btnRemoteSitePathAsLocal_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog FolderBrowser = new System.Windows.Forms.FolderBrowserDialog();
            //设置可以创建文件夹
            FolderBrowser.ShowNewFolderButton = true;
            FolderBrowser.ShowDialog();
            // As with the Html folder, a cancelled dialog yields an empty path and the existing
            // text is kept.
            string strSelectedPath = FolderBrowser.SelectedPath;
            if (strSelectedPath != string.Empty)
            {
                txtRemoteSitePathAsLocal.Text = strSelectedPath;
            }
        }

        // 设置本地缓存目录及本地 Html 服务目录
        private void txtSiteHomePage_TextChanged(object sender, TextChangedEventArgs e)
        {
            Uri uri;
            // Input without a scheme can still parse as absolute, e.g. localhost:8080 reads as
            // scheme localhost with an empty authority. Such cases, and input that fails outright,
            // are retried with SiteConverter.HTTP_PROTOCOL prepended, which gives authority
            // localhost:8080.
            if (!Uri.TryCreate(txtSiteHomePage.Text, UriKind.Absolute, out uri))
            {
                string strHomepage = SiteConverter.HTTP_PROTOCOL + txtSiteHomePage.Text;
                if (Uri.TryCreate(strHomepage, UriKind.Absolute, out uri) && uri.Authority != string.Empty)
                {
                    // Both directories sit under RootWorkPath in a folder named for the authority
                    // with ':' replaced by '#', e.g. localhost:8080 gives
                    // RootWorkPath\localhost#8080\Html and RootWorkPath\localhost#8080\Dynamic.
                    txtHtmlDirectory.Text = RootWorkPath + @"\" + uri.Authority.Replace(':', '#') + @"\Html";
                    txtWorkDirectory.Text = RootWorkPath + @"\" + uri.Authority.Replace(':', '#') + @"\Dynamic";
                }
                else
                {
                    // When neither attempt yields an authority, both directories are cleared
                    // rather than keeping the paths of an earlier address.
                    txtHtmlDirectory.Text = string.Empty;
                    txtWorkDirectory.Text = string.Empty;
                }
            }
            else
            {
                // An absolute Uri with an empty authority falls through to the prefixed retry
                // below.
                if (uri.Authority != string.Empty)
                {
                    txtHtmlDirectory.Text = RootWorkPath + @"\" + uri.Authority.Replace(':', '#') + @"\Html";
                    txtWorkDirectory.Text = RootWorkPath + @"\" + uri.Authority.Replace(':', '#') + @"\Dynamic";
                }
                else
                {
                    string strHomepage = SiteConverter.HTTP_PROTOCOL + txtSiteHomePage.Text;
                    if (Uri.TryCreate(strHomepage, UriKind.Absolute, out uri) && uri.Authority != string.Empty)
                    {
                        txtHtmlDirectory.Text = RootWorkPath + @"\" + uri.Authority.Replace(':', '#') + @"\Html";
                        txtWorkDirectory.Text = RootWorkPath + @"\" + uri.Authority.Replace(':', '#') + @"\Dynamic";
                    }
                    else
                    {
                        txtHtmlDirectory.Text = string.Empty;
                        txtWorkDirectory.Text = string.Empty;
                    }
                }
            }
        }

    }
}

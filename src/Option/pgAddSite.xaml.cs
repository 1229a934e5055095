using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LANTANIA.BLLFactory;
using LANTANIA.ERL;
using LANTANIA.ERL.Common;
using WySite;

namespace DynamicSite2Html.Option
{
    /// <summary>
    /// 添加网站：检查输入，再交给 IBLLSiteInfo.Add。
    /// </summary>
    public partial class pgAddSite : Page
    {
        /// <summary>
        /// Html 目录的最大字符数，与 Site_SiteInfo.LocalHtmlPath 列的 MaxLength 相同
        /// </summary>
        public const int MAX_HTML_PATH_LENGTH = 255;

        private wndMain MainWindow;
        private string RootWorkPath = BLLServiceProvider.GetBLLOption().GetLocalWorkPath();

        public pgAddSite(wndMain MainWindow)
        {
            InitializeComponent();
            this.MainWindow = MainWindow;
        }

        #region 验证
        /// <summary>
        /// 输入的地址，或加上 http:// 后的地址；都不是有域名的完整地址时为 null
        /// </summary>
        private static Uri ToUri(string text)
        {
            Uri uri;
            foreach (string strUrl in new string[] { text, SiteConverter.HTTP_PROTOCOL + text })
            {
                if (Uri.IsWellFormedUriString(strUrl, UriKind.Absolute) && Uri.TryCreate(strUrl, UriKind.Absolute, out uri) && uri.Authority != string.Empty)
                {
                    return uri;
                }
            }
            return null;
        }

        private static void ShowStatus(Label lbl, bool bOk, string strMessage)
        {
            lbl.Foreground = bOk ? Brushes.Green : Brushes.Red;
            lbl.Content = strMessage;
        }

        // 首页地址有效且其域名尚未添加时返回地址
        private Uri VerifyHomepage()
        {
            Uri uri = ToUri(txtSiteHomePage.Text);
            if (uri == null)
            {
                ShowStatus(lblHomepageStatus, false, "无效首页地址");
                return null;
            }
            if (BLLServiceProvider.GetBLLSiteInfo().Exists(uri.Authority))
            {
                ShowStatus(lblHomepageStatus, false, "已有此域名的网站");
                return null;
            }
            ShowStatus(lblHomepageStatus, true, "此首页地址可用");
            return uri;
        }

        private Uri VerifyAdminPage()
        {
            Uri uri = ToUri(txtAdminPage.Text);
            ShowStatus(lblAdminPageStatus, uri != null, uri != null ? "后台首页地址可用" : "无效后台首页地址");
            return uri;
        }
        #endregion

        #region 事件处理
        private void btnVerifyHomepage_Click(object sender, RoutedEventArgs e)
        {
            VerifyHomepage();
        }

        private void btnVerifyAdminPage_Click(object sender, RoutedEventArgs e)
        {
            VerifyAdminPage();
        }

        private void btnTestFtp_Click(object sender, RoutedEventArgs e)
        {
            bool bValid = FtpClient.IsValid(txtFtpAddress.Text, txtFtpUsername.Text, pwdFtp.Password);
            ShowStatus(lblFtpStatus, bValid, bValid ? "有效 Ftp 地址" : "无效 Ftp 地址");
        }

        private void btnRemoteSitePathAsLocal_Click(object sender, RoutedEventArgs e)
        {
            BrowseInto(txtRemoteSitePathAsLocal);
        }

        private void btnBrowseHtmlDirectory_Click(object sender, RoutedEventArgs e)
        {
            BrowseInto(txtHtmlDirectory);
        }

        // 取消选择时保留原文本
        private static void BrowseInto(TextBox txt)
        {
            System.Windows.Forms.FolderBrowserDialog FolderBrowser = new System.Windows.Forms.FolderBrowserDialog();
            FolderBrowser.ShowNewFolderButton = true;
            FolderBrowser.ShowDialog();
            if (FolderBrowser.SelectedPath != string.Empty)
            {
                txt.Text = FolderBrowser.SelectedPath;
            }
        }

        // 缓存目录和 Html 目录随首页的域名而定，域名中的 ':' 换为 '#'
        private void txtSiteHomePage_TextChanged(object sender, TextChangedEventArgs e)
        {
            Uri uri;
            if ((Uri.TryCreate(txtSiteHomePage.Text, UriKind.Absolute, out uri) && uri.Authority != string.Empty) ||
                (Uri.TryCreate(SiteConverter.HTTP_PROTOCOL + txtSiteHomePage.Text, UriKind.Absolute, out uri) && uri.Authority != string.Empty))
            {
                string strSitePath = RootWorkPath + @"\" + uri.Authority.Replace(':', '#');
                txtHtmlDirectory.Text = strSitePath + @"\Html";
                txtWorkDirectory.Text = strSitePath + @"\Dynamic";
            }
            else
            {
                txtHtmlDirectory.Text = string.Empty;
                txtWorkDirectory.Text = string.Empty;
            }
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            if (txtSiteName.Text == string.Empty)
            {
                ShowStatus(lblOperationStatus, false, "请输入网站名");
                return;
            }
            Uri uri = VerifyHomepage();
            if (uri == null)
            {
                ShowStatus(lblOperationStatus, false, "请输入有效的首页地址");
                return;
            }
            if (FtpClient.IsLocalServer(txtFtpAddress.Text) && txtRemoteSitePathAsLocal.Text == string.Empty)
            {
                ShowStatus(lblOperationStatus, false, "在 FTP 服务器本地运行要设置本地 FTP 主目录");
                return;
            }
            if (txtHtmlDirectory.Text.Length > MAX_HTML_PATH_LENGTH)
            {
                ShowStatus(lblOperationStatus, false, "目录名的长度大于" + MAX_HTML_PATH_LENGTH.ToString() + "个字符");
                return;
            }
            // 后台地址无效时按输入原文保存
            Uri adminpageUri = VerifyAdminPage();

            Site_SiteInfo ssi = new Site_SiteInfo();
            ssi.SiteName = txtSiteName.Text;
            ssi.Authority = uri.Authority;
            ssi.HomePage = uri.AbsoluteUri;
            ssi.AdminPage = adminpageUri != null ? adminpageUri.AbsoluteUri : txtAdminPage.Text;
            ssi.FtpAddress = txtFtpAddress.Text;
            ssi.FtpUsername = txtFtpUsername.Text;
            ssi.FtpPassword = pwdFtp.Password;
            ssi.RemoteSitePathAsLocal = txtRemoteSitePathAsLocal.Text;
            ssi.LocalWorkPath = RootWorkPath + @"\" + uri.Authority.Replace(':', '#') + @"\Dynamic";
            ssi.LocalHtmlPath = txtHtmlDirectory.Text;

            OperationResult or = BLLServiceProvider.GetBLLSiteInfo().Add(ssi);
            if (!or.bStatus)
            {
                ShowStatus(lblOperationStatus, false, or.strMessage);
                return;
            }
            ShowStatus(lblOperationStatus, true, "添加网站成功！");
            MainWindow.FrameConverterPage.InitSiteList();
        }
        #endregion
    }
}

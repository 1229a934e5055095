/*
 * Resets the program to its default state once the user confirms: it sets the password to an empty
 * string, clears the work folders of each stored site and the shared work root, and deletes the
 * stored sites. Each of the three steps shows green or red text on its own label, and a failure in
 * one does not stop the steps after it. The folders are cleared before the sites are deleted
 * because the loop reads each site's folder paths from those stored records.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LANTANIA.BLLFactory;
using LANTANIA.ERL;
using WySite;

namespace DynamicSite2Html.Option {
    public partial class pgRestoreDefault : Page {
        public pgRestoreDefault() {
            InitializeComponent();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e) {
            // Choosing Cancel on the warning box returns before any step runs, so nothing is
            // reset.
            if (MessageBox.Show("确实要恢复缺省状态吗？", "恢复缺省", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.Cancel) {
                return;
            }

            #region 还原密码
            LANTANIA.ERL.Common.OperationResult opResPwd = BLLServiceProvider.GetBLLOption().UpdateUserPassword(string.Empty);
            if (opResPwd.bStatus) {
                lblResPwd.Foreground = Brushes.Green;
                lblResPwd.Content = "恢复空密码成功";
            } else {
                lblResPwd.Foreground = Brushes.Red;
                lblResPwd.Content = "恢复空密码失败";
            }
            #endregion

            #region 清空工作文件夹
            // Any exception in this block, from any site's folders or from the root, skips the
            // remaining folders and only sets the failure label; the site deletion below still
            // runs.
            try {
                //清空工作文件夹
                string sLocalWorkPath = BLLServiceProvider.GetBLLOption().GetLocalWorkPath();
                SiteInfoList lstSiteInfo = BLLServiceProvider.GetBLLSiteInfo().GetSiteInfoList(0, 0, null, null, null);
                foreach (var siteinfo in lstSiteInfo) {
                    // A site's work folder is always cleared, while its HTML output folder is
                    // cleared only when the delete-all-HTML box is ticked.
                    SiteConverter.ClearPath(new DirectoryInfo(siteinfo.LocalWorkPath), true);
                    if (this.chkDeleteAllHtml.IsChecked.Value) {
                        SiteConverter.ClearPath(new DirectoryInfo(siteinfo.LocalHtmlPath), true);
                    }
                    //删除空目录
                    DirectoryInfo dirTmp = new DirectoryInfo(sLocalWorkPath + @"\" + siteinfo.Authority.Replace(':', '#'));
                    // The folder named after the site's Authority (':' as '#') is only removed once it is
                    // empty, so kept HTML or other leftovers keep it in place.
                    if (dirTmp.Exists && dirTmp.GetFiles().Length == 0 && dirTmp.GetDirectories().Length == 0) {
                        dirTmp.Delete();
                    }
                }
                SiteConverter.ClearPath(new DirectoryInfo(sLocalWorkPath), false);
                lblClearWorkPath.Foreground = Brushes.Green;
                lblClearWorkPath.Content = "清空工作目录成功";
            } catch {
                lblClearWorkPath.Foreground = Brushes.Red;
                lblClearWorkPath.Content = "清空工作目录失败";
            }
            #endregion

            #region 清空网站列表
            LANTANIA.ERL.Common.OperationResult opResDel = BLLServiceProvider.GetBLLSiteInfo().Delete(null);
            if (opResDel.bStatus) {
                lblDelSites.Foreground = Brushes.Green;
                lblDelSites.Content = "删除所有网站成功";
            } else {
                lblDelSites.Foreground = Brushes.Red;
                lblDelSites.Content = "删除所有网站失败";
            }
            #endregion
        }
    }
}

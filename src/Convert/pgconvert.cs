/*
 * Drives one site's conversion run from a WPF page, showing progress with icons, counters and
 * progress bars. A SiteConverter (sc) reads the site's pages and writes static HTML, and an
 * FtpClient (fc) uploads the files; the page reacts to events from both. StartConvert checks for
 * unfinished work in the site's page table, lets the user resume or start over, and then calls
 * InitRemoteHtmlPath. When that finishes, its handler picks the static home page, saves the remote
 * path, starts sc.GetAllLink and the upload loop. Each generated page raises fc.RemainFiles, and
 * the final upload event calls sc.CleanUp.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using WySite;
using Access;
using System.Windows.Media.Imaging;
using WyWpfCtrlLib;
using System.Windows.Media;
using System.Windows.Threading;
using System.Threading;
using LANTANIA.ERL.Common;
using LANTANIA.ERL;
using LANTANIA.BLLFactory;
namespace DynamicSite2Html.Convert
{
    /// <summary>
    /// pgConvert.xaml 的交互逻辑
    /// </summary>
    public partial class pgConvert : Page
    {
       
        /// <summary>
        /// The page table comes from the site's table name. sc is created once with the field and
        /// its handlers are wired here for the page's lifetime. fc is replaced on every run, so its
        /// handlers are wired in StartConvert instead.
        /// </summary>
        public pgConvert(wndMain parent,SiteItem si)
        {
            InitializeComponent();
            this.parent = parent;
            this.si = si;
            this.m_AllPages = AllLinkSql.Create(si.dbTableName);

            sc.OnClearDatabaseStart += new ClearDatabaseStartEventHandler(sc_OnClearDatabaseStart);
            sc.OnClearDatabaseCompleted += new ClearDatabaseCompletedEventHandler(sc_OnClearDatabaseCompleted);
            sc.OnClearLocalDynamicStart += new ClearLocalDynamicStartEventHandler(sc_OnClearLocalDynamicStart);
            sc.OnClearLocalDynamicCompleted += new ClearLocalDynamicCompletedEventHandler(sc_OnClearLocalDynamicCompleted);
            sc.OnClearLocalHtmlStart += new ClearLocalHtmlStartEventHandler(sc_OnClearLocalHtmlStart);
            sc.OnClearLocalHtmlCompleted += new ClearLocalHtmlCompletedEventHandler(sc_OnClearLocalHtmlCompleted);
            sc.OnPageStart += new PageStartEventHandler(sc_OnPageStart);
            sc.OnPageComplete += new PageCompleteEventHandler(sc_OnPageComplete);
            sc.OnAllPageComplete += new AllPageCompleteEventHandler(sc_OnAllPageComplete);
            sc.OnProcessComplete += new ProcessCompleteEventHandler(sc_OnProcessComplete);
            sc.OnGenStaticPageStart += new GenStaticPageStartEventHandler(sc_OnGenStaticPageStart);
            sc.OnGenOneStaticPage += new GenOneStaticPageEventHandler(sc_OnGenOneStaticPage);
            sc.OnGenStaticPageComplete += new GenStaticPageCompleteEventHandler(sc_OnGenStaticPageComplete);
            sc.OnUpdateHomePage += new UpdateHomePageEventHandler(sc_OnUpdateHomePage);
        }

        /// <summary>
        /// Keeps the converter's chosen home page on the site item, where the resume path in
        /// fc_OnInitRemoteHtmlPathComplete reads it back as the static home page.
        /// </summary>
        private void sc_OnUpdateHomePage(object sender, UpdateHomePageEventArgs e)
        {
            this.si.PrevStaticHomePage = e.HomePage;
        }

        /// <summary>
        /// Each of the three cleanup stages gets its own icon: a clock on start and a checkmark on
        /// completion.
        /// </summary>
        private void sc_OnClearLocalHtmlCompleted(object sender, EventArgs e)
        {
            BitmapImage b = new BitmapImage(new Uri("/images/checkmrk.ico", UriKind.Relative));
            imgInitClearLocalHtml.Source = b;
        }

        private void sc_OnClearLocalHtmlStart(object sender, EventArgs e)
        {
            BitmapImage b = new BitmapImage(new Uri("/images/clock.ico", UriKind.Relative));
            imgInitClearLocalHtml.Source = b;
        }

        private void sc_OnClearLocalDynamicCompleted(object sender, EventArgs e)
        {
            BitmapImage b = new BitmapImage(new Uri("/images/checkmrk.ico", UriKind.Relative));
            imgInitClearLocalDynamic.Source = b;
        }

        private void sc_OnClearLocalDynamicStart(object sender, EventArgs e)
        {
            BitmapImage b = new BitmapImage(new Uri("/images/clock.ico", UriKind.Relative));
            imgInitClearLocalDynamic.Source = b;
        }

        private void sc_OnClearDatabaseCompleted(object sender, EventArgs e)
        {
            BitmapImage b = new BitmapImage(new Uri("/images/checkmrk.ico", UriKind.Relative));
            imgInitClearDatabase.Source = b;
        }

        private void sc_OnClearDatabaseStart(object sender, EventArgs e)
        {
            BitmapImage b = new BitmapImage(new Uri("/images/clock.ico", UriKind.Relative));
            imgInitClearDatabase.Source = b;
        }

        /// <summary>
        /// Cancel is enabled only while either worker is busy, so a reloaded page matches a run
        /// that is still going.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            btnCancel.IsEnabled = (sc.IsBusy || fc.IsBusy);
        }

        /// <summary>
        /// Resets the crawl, generation and upload counters and icons before a run. The three
        /// cleanup-stage icons and the remote-delete progress are left unchanged.
        /// </summary>
        private void ClearStatus()
        {
            imgGetDynamic.Source = null;
            lblStartCount.Content = "0";
            lblCompleteCount.Content = "0";
            lblWebPageCount.Content = "0";
            lblNotWebPageCount.Content = "0";
            lblInvalidLinkCount.Content = "0";

            imgConvertToHtml.Source = null;
            lblStaticPage.Content = "0";

            imgUploadHtmlFiles.Source = null;
            lblFtpStart.Content = "0";
            lblFtpSuccessed.Content = "0";
            lblFtpFailed.Content = "0";

            imgFinish.Source = null;

            pgbWork.Minimum = 0;
            pgbWork.Maximum = 100;
            pgbWork.Value = 0;

            lblSiteName.Content = string.Empty;
            txtStaticHomePage.Text = string.Empty;
            lblConvertResult.Foreground = Brushes.Green;
            lblConvertResult.Content = string.Empty;
        }

        public void StartConvert()
        {
            // A new client is assigned to fc below, so a second run is refused while either worker
            // is still active.
            if (sc.IsBusy || fc.IsBusy)
            {
                MessageBox.Show("有任务正在进行中，请在当前任务结束后再操作。");
                return;
            }
            if (this.si == null) return;

            ClearStatus();

            // One BitmapImage instance is shared by all three pending-stage icons.
            BitmapImage b = new BitmapImage(new Uri("/images/clock.ico", UriKind.Relative));
            imgGetDynamic.Source = b;
            imgConvertToHtml.Source = b;
            imgUploadHtmlFiles.Source = b;

            // A fresh client per run means the event handlers must be attached again each time.
            fc = new FtpClient(this.si.FtpAddress, this.si.FtpUsername, this.si.FtpPassword, si.RemoteSitePathAsLocal);
            fc.OnOneFileUploadComplete += new OneFileUploadCompleteEventHandler(fc_OnOneFileUploadComplete);
            fc.OnAllFileUploadComplete += new AllFileUploadCompleteEventHandler(fc_OnAllFileUploadComplete);
            fc.OnDeleteOneRemoteFile += new DeleteOneRemoteFileEventHandler(fc_OnDeleteOneRemoteFile);
            fc.OnInitRemoteHtmlPathComplete += new InitRemoteHtmlPathCompleteEventHandler(fc_OnInitRemoteHtmlPathComplete);

            lblSiteName.Content = si.SiteName;

            //检查断点续传
            var PageToContinue = m_AllPages.GetOnePage();
            // A page still waiting to be processed, or one not yet uploaded, means an earlier run
            // was interrupted. Cancel returns after the status reset and new client, but before
            // any remote work starts.
            var UploadPageToContinue = m_AllPages.GetOneNoUploadPage();
            _IsContinue = false;
            if (PageToContinue != null || UploadPageToContinue != null)
            {
                MessageBoxResult mbr = MessageBox.Show("系统检测到上次未完成的任务：继续上次的任务请选择“是”，重新开始请选择“否”,什么也不做请选择“取消”", "断点续传选择", MessageBoxButton.YesNoCancel, MessageBoxImage.Asterisk, MessageBoxResult.Yes);
                
                switch (mbr)
                {
                    case MessageBoxResult.Cancel:
                        {
                            return;
                        }
                    case MessageBoxResult.Yes:
                        {
                            _IsContinue = true;
                        }; break;
                    case MessageBoxResult.No:
                        {
                            _IsContinue = false;
                        }; break;
                }
            }
            if (_IsContinue)
            {
                // On resume, reads the site row again by Id and shows only the last path segment
                // of its stored static home page. For a path "/html/index.html", Segments is "/",
                // "html/", "index.html", so "index.html" is shown; a bare root path gives one
                // segment and is skipped.
                QueryValue qv = new QueryValue();
                QueryValueInfo qvi = new QueryValueInfo(Site_SiteInfo.ColumnName.Id, si.Id);
                qv.Add(qvi);
                SiteInfoList sil = BLLServiceProvider.GetBLLSiteInfo().GetSiteInfoList(1, 0, qv, null, null);
                if (sil.Count > 0)
                {
                    Uri ur = new Uri(SiteConverter.BLANK_PAGE);
                    if (Uri.TryCreate(sil[0].PrevStaticHomePage, UriKind.Absolute, out ur))
                    {
                        if (ur.Segments.Length > 1)
                        {
                            txtStaticHomePage.Text = ur.Segments[ur.Segments.Length - 1];
                        }
                    }
                }
            }
            // The already-uploaded count is passed to InitRemoteHtmlPath together with the resume
            // flag, and it also becomes the maximum of the remote-delete progress bar.
            int UploadedCount = m_AllPages.GetUploadedPageCount();
            fc.InitRemoteHtmlPath(this.si.RemoteHtmlPath,_IsContinue,UploadedCount);
            pgDeleteRemoteFiles.Maximum = UploadedCount;
        }

        void fc_OnDeleteOneRemoteFile(object sender, DeleteOneRemoteFileEventArgs e)
        {
            // Shows deleted files against the bar maximum formatted without decimals, for example
            // "12 / 40".
            lblDeletedRemoteFiles.Content = e.DeletedFilesCount.ToString() + " / " + pgDeleteRemoteFiles.Maximum.ToString("0");
            pgDeleteRemoteFiles.Value = e.DeletedFilesCount;
        }

        /// <summary>
        /// This runs once the remote path is ready. On a fresh run it clears PrevStaticHomePage in
        /// the database, deletes the old remote home page named by the in-memory si value (which
        /// the database update did not change), and asks the client for an available name. On
        /// resume the stored name is reused.
        /// </summary>
        void fc_OnInitRemoteHtmlPathComplete(object sender, InitRemoteHtmlPathCompleteEventArgs e)
        {
            string _StaticHomePage = string.Empty;
            if (!_IsContinue)
            {
                //更新站点的预先静态首页地址
                QueryValue qv = new QueryValue();
                QueryValueInfo qvi = new QueryValueInfo(Site_SiteInfo.ColumnName.Id, si.Id);
                qv.Add(qvi);
                ColValList cvl = new ColValList();
                ColValPair cvp = new ColValPair(Site_SiteInfo.ColumnName.PrevStaticHomePage, string.Empty);
                cvl.Add(cvp);
                BLLServiceProvider.GetBLLSiteInfo().Update(cvl, qv);
                //删除预先静态首页
                fc.DeletePrevHomePage(si.PrevStaticHomePage);
                _StaticHomePage=fc.GetAvailibleHomePage();
            }
            else
            {
                _StaticHomePage = this.si.PrevStaticHomePage;
            }
            //保存远程路径到数据库
            si.RemoteHtmlPath = UpdateRemoteHtmlPath(si.Id, e.RemoteHtmlPath);
            sc.GetAllLink(this.si.dbTableName, si.HomePage, _StaticHomePage, si.Authority, si.WorkPath, si.HtmlPath, e.RemoteHtmlPath,si.IsRegistered,_IsContinue);
            // Upload is started against the same table right after the crawl is started, so files
            // can be sent while pages are still being generated.
            fc.SendOneFile(this.si.dbTableName);
            btnCancel.IsEnabled = sc.IsBusy || fc.IsBusy;
        }

        /// <summary>
        /// Writes the RemoteHtmlPath column for the row with this Id and returns the input
        /// unchanged, so the caller can store it on the site item in one statement.
        /// </summary>
        private string UpdateRemoteHtmlPath(int SiteId, string RemoteHtmlPath)
        {
            LANTANIA.IBLL.IBLLSiteInfo bllSiteInfo = BLLServiceProvider.GetBLLSiteInfo();
            QueryValue qv = new QueryValue();
            QueryValueInfo qvi = new QueryValueInfo(Site_SiteInfo.ColumnName.Id, SiteId);
            qv.Add(qvi);
            ColValList clv = new ColValList();
            ColValPair cvp = new ColValPair(Site_SiteInfo.ColumnName.RemoteHtmlPath, RemoteHtmlPath);
            clv.Add(cvp);
            bllSiteInfo.Update(clv, qv);

            return RemoteHtmlPath;
        }

        private void sc_OnPageStart(object sender, PageStartEventArgs e)
        {
            // The counters are read from the converter's properties, not from the event args.
            lblStartCount.Content = sc.StartedPages.ToString();
        }

        private void sc_OnPageComplete(object sender, PageCompleteEventArgs e)
        {
            lblCompleteCount.Content = sc.CompletedPages.ToString();
            lblWebPageCount.Content = sc.WebPages.ToString();
            lblNotWebPageCount.Content = sc.NotWebPageLinks.ToString();
            lblInvalidLinkCount.Content = sc.InvalidLinks.ToString();
        }

        private void sc_OnAllPageComplete(object sender, AllPageCompleteEventArgs e)
        {
            // Only the visibility changes here; the icon's image is set in sc_OnProcessComplete.
            imgGetDynamic.Visibility = Visibility.Visible;
       }

        private void sc_OnProcessComplete(object sender, ProcessCompleteEventArgs e)
        {
            Uri ur = new Uri(SiteConverter.BLANK_PAGE);
            // The home page name is taken from the root page's static URL, using the same
            // last-segment rule as in StartConvert.
            if (Uri.TryCreate(e.RootPage.StaticUrl, UriKind.Absolute, out ur))
            {
                if (ur.Segments.Length>1)
                {
                    txtStaticHomePage.Text = ur.Segments[ur.Segments.Length - 1];
                }
            }
            // A cancelled or broken-off run still shows the home page name; the upload client is
            // cancelled too, so it stops waiting for files, and its icon is left as is.
            if (e.Canceled)
            {
                fc.Cancel();
                lblConvertResult.Foreground = Brushes.Red;
                lblConvertResult.Content = "已取消";
                btnCancel.IsEnabled = sc.IsBusy || fc.IsBusy;
                return;
            }
            // On success, crawling and conversion are marked done and upload is marked pending.
            // The bar is then rescaled to the page count for the upload phase.
            BitmapImage b = new BitmapImage(new Uri("/images/checkmrk.ico", UriKind.Relative));
            imgGetDynamic.Source = b;
            imgConvertToHtml.Source = b;
        
            BitmapImage b1 = new BitmapImage(new Uri("/images/clock.ico", UriKind.Relative));
            imgUploadHtmlFiles.Source = b1;
            pgbWork.Minimum = 0;
            pgbWork.Maximum = e.PageCount;
            pgbWork.Value = 0;
            lblFtpStart.Content = e.PageCount.ToString();
            // The flag is cleared before NotifyOneFile is called, so it is already false when the
            // client is notified.
            fc.HasRemainFiles = false;
            fc.NotifyOneFile();
        }


        private void sc_OnGenStaticPageStart(object sender, GenStaticPageStartEventArgs e)
        {
            // Rescales the bar for the generation phase, from zero to the number of pages to
            // generate.
            pgbWork.Minimum = 0;
            pgbWork.Maximum = e.PageCount;
            pgbWork.Value = 0;
        }

        private void sc_OnGenOneStaticPage(object sender, GenOneStaticPageEventArgs e)
        {

            // The home page name is shown as soon as the home page itself is generated, rather
            // than waiting for the whole process to end.
            if (e.page.IsHomePage)
            {
                Uri ur = new Uri(SiteConverter.BLANK_PAGE);
                if (Uri.TryCreate(e.page.StaticUrl, UriKind.Absolute, out ur))
                {
                    if (ur.Segments.Length > 1)
                    {
                        txtStaticHomePage.Text = ur.Segments[ur.Segments.Length - 1];
                    }
                }
            }
            lblStaticPage.Content = e.CompletedPageCount.ToString();
            pgbWork.Maximum = e.CompletedPageCount;
            // One pending file per generated page is added to the client's counter. Interlocked
            // makes the increment atomic, so an update made at the same time is not lost.
            Interlocked.Increment(ref fc.RemainFiles);
        }

        private void sc_OnGenStaticPageComplete(object sender, GenStaticPageCompleteEventArgs e)
        {
            // The icon is revealed only when generation was not cancelled.
            if (!e.Canceled)
            {
                imgConvertToHtml.Visibility = Visibility.Visible;
            }
        }

        private void fc_OnOneFileUploadComplete(object sender, FileUploadCompleteEventArgs e)
        {
            lblFtpSuccessed.Content = e.SuccessCount.ToString();
            lblFtpFailed.Content = e.FailedCount.ToString();
            // The started count shows files finished so far, successes plus failures. For example,
            // 7 successes and 2 failures show 9 and set the bar to 9.
            lblFtpStart.Content = (e.SuccessCount + e.FailedCount).ToString();
            pgbWork.Value = e.SuccessCount + e.FailedCount;
        }
        void fc_OnAllFileUploadComplete(object sender, AllFileUploadCompleteEventArgs e)
        {
            // Final totals overwrite the per-file labels. sc.CleanUp runs whether or not the
            // upload was cancelled.
            lblFtpSuccessed.Content = e.SuccessedCount.ToString();
            lblFtpFailed.Content = e.FailedCount.ToString();

            if (!e.Canceled)
            {
                BitmapImage b = new BitmapImage(new Uri("/images/checkmrk.ico", UriKind.Relative));
                imgFinish.Source = b;
                imgUploadHtmlFiles.Source = b;
            }
            else { 
                lblConvertResult.Foreground = Brushes.Red;
                lblConvertResult.Content = "已取消"; 
            }
            btnCancel.IsEnabled = sc.IsBusy || fc.IsBusy;

            sc.CleanUp();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DoCancel();
        }

        public void DoCancel()
        {
            // The confirmation defaults to No. When confirmed, both workers are cancelled,
            // whichever one is running.
            if (sc.IsBusy || fc.IsBusy)
            {
                if (MessageBox.Show("确定要取消当前任务吗？", "取消任务", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No) return;

                sc.Cancel();
                fc.Cancel();
            }
        }


        private void TestFtp_Click(object sender, RoutedEventArgs e)
        {
            // The running job's client must not be replaced, so this test is refused like a new run.
            if (IsBusy)
            {
                MessageBox.Show("有任务正在进行中，请在当前任务结束后再操作。");
                return;
            }
            // Opens the page table and sizes the bar and started label to its web-page count. The
            // finish icon ends up empty while the upload icon shows the clock.
            m_AllPages.Open();
            BitmapImage b = new BitmapImage(new Uri("/images/clock.ico", UriKind.Relative));

            imgFinish.Source = b;
            imgUploadHtmlFiles.Source = b;
            imgUploadHtmlFiles.Visibility = Visibility.Visible;
            imgFinish.Visibility = Visibility.Visible;
            imgFinish.Source = null;
            int count = m_AllPages.GetWebPageCount();
            pgbWork.Minimum = 0;
            pgbWork.Maximum = count;
            pgbWork.Value = 0;
            lblFtpStart.Content = count.ToString();

            fc = new FtpClient("192.168.1.226", "anonymous", "<password>", @"F:\网站\www.site.example");
            // This client gets only the two upload handlers and uploads every page in the table
            // directly, skipping remote path setup and conversion.
            fc.OnOneFileUploadComplete += new OneFileUploadCompleteEventHandler(fc_OnOneFileUploadComplete);
            fc.OnAllFileUploadComplete += new AllFileUploadCompleteEventHandler(fc_OnAllFileUploadComplete);
            fc.SendFiles(m_AllPages);
            btnCancel.IsEnabled = sc.IsBusy || fc.IsBusy;
        }

        private void btnCopyStaticHomePage_Click(object sender, RoutedEventArgs e)
        {
            // Copies the displayed static home page name to the clipboard.
            Clipboard.SetDataObject(this.txtStaticHomePage.Text);
        }

        /// <summary>
        /// 是否正在处理转换
        /// </summary>
        public bool IsBusy
        {
            get
            {
                // True while either the converter or the upload client is working.
                return sc.IsBusy || fc.IsBusy;
            }
        }
        /// <summary>
        /// 退出当前转换
        /// </summary>
        public void Quit()
        {
            // Leaving is refused during a run. Otherwise the site's tab is removed from its tab
            // control and the site item drops its reference to this page.
            if (IsBusy)
            {
                MessageBox.Show("正在转换中，请取消后再退出");
                return;
            }
            this.si.tc.Items.Remove(si.ti);
            si.ConvertPage = null;
        }

        private string _TableName = string.Empty;
        public string TableName { get { return _TableName; } }
        private wndMain parent;
        private SiteItem si;
        private SiteConverter sc = new SiteConverter();
        private Queue<PageUrlPair> UploadingFiles = new Queue<PageUrlPair>();
        private AllLinkSql m_AllPages;
        /// <summary>
        /// Starts as an idle client, so the busy checks work before the first run creates a real
        /// one.
        /// </summary>
        private FtpClient fc = new FtpClient();
        /// <summary>
        /// Set by each StartConvert and read when the remote path is ready, to choose between
        /// resuming and a fresh run.
        /// </summary>
        private bool _IsContinue;
    }
}

/*
 * Runs whole conversions of a small test site and checks the static pages that end up on an FTP
 * server or in a local folder. Each test adds a site pointing at the TestSite, runs ConvertRun on
 * a shared UiContext, and then inspects the link table through AllLinkSql and the uploaded files.
 * The checks cover link rewriting, counters, cancelling, resuming, the trial page limit and
 * ClearPath. The static gate lets a test hold back the a.php answer so that a cancel takes effect
 * while pages are still being fetched.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Access;
using LANTANIA.BLLFactory;
using LANTANIA.ERL;
using WySite;
using Xunit;

namespace DynamicSite2Html.Tests
{
    public class WySiteTests : IDisposable
    {
        // 首页链接到两个网页、一张图片、一个死链接、外站和邮件地址；b.php 是 GBK 字符集
        private static readonly byte[] Gbk = { 0xC4, 0xE3, 0xBA, 0xC3 };
        // 关着时 a.php 等到打开才答复，取消因此在下载完所有页面之前生效
        private static readonly ManualResetEventSlim gate = new ManualResetEventSlim(true);
        /// <summary>
        /// Each test gets a new site on a new port; the case keys are the path and query the server
        /// receives.
        /// </summary>
        private readonly TestSite site = new TestSite(path =>
        {
            switch (path)
            {
                case "/":
                    return TestSite.Html("<a href=\"a.php?id=1\">A</a> <a href='/b.php#top'>B</a> <img src=\"img/logo.png\">" +
                        " <a href=\"dead.php\">x</a> <a href=\"http://www.example.com/x.php\">ext</a> <a href=\"mailto:a@example.com\">m</a>");
                case "/a.php?id=1":
                    gate.Wait(10000);
                    return TestSite.Html("<a href=\"/\">home</a> <a href=b.php>B</a>");
                case "/b.php":
                    // The content is built from raw bytes, so they are not re-encoded before they
                    // are sent.
                    return ("text/html; charset=gbk", Encoding.ASCII.GetBytes("<p>").Concat(Gbk).Concat(Encoding.ASCII.GetBytes("</p><a href=\"./a.php?id=1\">A</a>")).ToArray());
                case "/img/logo.png":
                    return ("image/png", new byte[] { 0x89, 0x50, 0x4E, 0x47 });
                default:
                    // dead.php and any other unlisted path get 404.
                    return (null, null);
            }
        });
        private readonly string work = Net.TempDir();
        private readonly UiContext ui = new UiContext();

        /// <summary>
        /// Starts every test with no sites, so link tables from other tests are dropped.
        /// </summary>
        public WySiteTests()
        {
            BLLServiceProvider.GetBLLSiteInfo().Delete(null);
        }

        public void Dispose()
        {
            site.Dispose();
            Directory.Delete(work, true);
        }

        /// <summary>
        /// 添加网站，如 pgAddSite
        /// </summary>
        private Site_SiteInfo AddSite(TestSite s, string ftpAddress, string remoteSitePathAsLocal, string ftpUsername = "anonymous")
        {
            Site_SiteInfo ssi = new Site_SiteInfo();
            ssi.SiteName = "测试网站";
            ssi.Authority = s.Authority;
            ssi.HomePage = s.Root;
            ssi.FtpAddress = ftpAddress;
            ssi.FtpUsername = ftpUsername;
            ssi.FtpPassword = "test@example.com";
            ssi.RemoteSitePathAsLocal = remoteSitePathAsLocal;
            ssi.LocalWorkPath = Path.Combine(work, "Dynamic");
            ssi.LocalHtmlPath = Path.Combine(work, "Html");
            Assert.True(BLLServiceProvider.GetBLLSiteInfo().Add(ssi).bStatus);
            return ssi;
        }

        /// <summary>
        /// Looks up the static URL recorded for a dynamic URL; an empty path gives the home page,
        /// for example site.Root maps to site.Root + "index.html".
        /// </summary>
        private string StaticUrl(Site_SiteInfo ssi, string path) => AllLinkSql.Create(ssi.DbTableName).GetStaticUrls()[site.Root + path];

        /// <summary>
        /// 上传后的静态页面：服务器根目录下的文件，按其静态地址
        /// </summary>
        private static byte[] Uploaded(string root, string staticUrl) => File.ReadAllBytes(Path.Combine(root, new Uri(staticUrl).AbsolutePath.TrimStart('/')));

        private void AssertConverted(Site_SiteInfo ssi, string root)
        {
            string home = StaticUrl(ssi, string.Empty);
            string a = StaticUrl(ssi, "a.php?id=1");
            string b = StaticUrl(ssi, "b.php");
            // The home page becomes index.html at the site root and is saved as the site's
            // previous static home page.
            Assert.Equal(site.Root + "index.html", home);
            Assert.Equal(home, ConvertRun.GetSite(ssi.Id).PrevStaticHomePage);

            string html = Encoding.UTF8.GetString(Uploaded(root, home));
            // Page links are rewritten to static URLs while keeping their quote style, and the
            // "#top" fragment is kept after the new address.
            Assert.Contains("href=\"" + a + "\"", html);
            Assert.Contains("href='" + b + "#top'", html);
            // The image and the dead link are not converted but are made absolute against the site
            // root; the external address and mailto are left as written.
            Assert.Contains("src=\"" + site.Root + "img/logo.png\"", html);
            Assert.Contains("href=\"" + site.Root + "dead.php\"", html);
            Assert.Contains("href=\"http://www.example.com/x.php\"", html);
            Assert.Contains("href=\"mailto:a@example.com\"", html);
            // In a.php, the unquoted relative link and the root link "/" are both rewritten.
            Assert.Contains("href=" + b + ">", Encoding.UTF8.GetString(Uploaded(root, a)));
            Assert.Contains("href=\"" + home + "\"", Encoding.UTF8.GetString(Uploaded(root, a)));

            byte[] gbk = Uploaded(root, b);
            // The gbk page keeps its bytes exactly, and only the link is replaced by a's static
            // URL.
            Assert.Equal(Encoding.ASCII.GetBytes("<p>").Concat(Gbk).Concat(Encoding.ASCII.GetBytes("</p><a href=\"" + a + "\">A</a>")), gbk);
        }

        [Fact]
        public void Convert_and_upload_by_ftp_then_convert_again()
        {
            using TestFtpServer ftp = new TestFtpServer();
            // IsValid logs in for real: it passes with anonymous login and fails with an unknown
            // user or a port with no server on it.
            Assert.True(FtpClient.IsValid(ftp.Address, "anonymous", "test@example.com"));
            Assert.False(FtpClient.IsValid(ftp.Address, "nobody", "wrong"));
            Assert.False(FtpClient.IsValid("127.0.0.2:" + Net.FreePort(System.Net.IPAddress.Parse("127.0.0.2")), "anonymous", "x"));
            Assert.False(FtpClient.IsLocalServer(ftp.Address));

            Site_SiteInfo ssi = AddSite(site, ftp.Address, string.Empty);
            ConvertRun run = new ConvertRun(ui);
            run.Run(ssi.Id, false, false);

            Assert.False(run.Processed.Canceled);
            // Three web pages are converted: the home page, a.php?id=1 and b.php.
            Assert.Equal(3, run.Processed.PageCount);
            Assert.Equal(site.Root + "index.html", run.Processed.RootPage.StaticUrl);
            // 5 completed is 3 web pages plus the image (not a web page) plus dead.php (invalid);
            // the external and mailto links are not counted.
            Assert.Equal((5, 3, 1, 1), (run.sc.CompletedPages, run.sc.WebPages, run.sc.NotWebPageLinks, run.sc.InvalidLinks));
            Assert.Equal((3, 0, false), (run.Uploaded.SuccessedCount, run.Uploaded.FailedCount, run.Uploaded.Canceled));
            Assert.False(run.sc.IsBusy || run.fc.IsBusy);
            // Pages other than the home page go into the remote "html" folder.
            Assert.Equal("html", ConvertRun.GetSite(ssi.Id).RemoteHtmlPath);
            AssertConverted(ssi, ftp.RootPath);

            // 再次转换：先删除上次上传的页面和静态首页，首页名又可用
            run.Run(ssi.Id, false, false);
            // The second run removes what the first run uploaded before uploading again.
            Assert.Equal(2, run.DeletedRemoteFiles);
            Assert.Equal(3, run.Uploaded.SuccessedCount);
            // The root holds only the html folder and index.html, because the old home page was
            // deleted and its name was free again.
            Assert.Equal(new[] { "html", "index.html" }, Directory.GetFileSystemEntries(ftp.RootPath).Select(Path.GetFileName).OrderBy(n => n));
            // The html folder holds a and b, the non-home pages.
            Assert.Equal(2, Directory.GetFiles(Path.Combine(ftp.RootPath, "html")).Length);
            AssertConverted(ssi, ftp.RootPath);
        }

        [Fact]
        public void Local_ftp_server_copies_into_its_folder_and_a_cancelled_run_resumes()
        {
            string ftpHome = Path.Combine(work, "ftproot");
            Directory.CreateDirectory(ftpHome);
            // The folder already has an index.html, so the static home page must take another name
            // and must not overwrite it.
            File.WriteAllText(Path.Combine(ftpHome, "index.html"), "站点原有的首页");
            Assert.True(FtpClient.IsLocalServer("127.0.0.1"));
            Site_SiteInfo ssi = AddSite(site, "127.0.0.1", ftpHome);

            gate.Reset();
            // The first started page cancels the run, then opens the gate so the blocked a.php
            // request can finish.
            ConvertRun run = new ConvertRun(ui, r => { r.DoCancel(); gate.Set(); });
            run.Run(ssi.Id, false, false);
            Assert.True(run.Processed.Canceled);
            Assert.True(run.Uploaded.Canceled);
            AllLinkSql links = AllLinkSql.Create(ssi.DbTableName);
            // Links are still left to download, which is what the resumed run picks up.
            Assert.NotNull(links.GetOnePage());

            // 续传：不清理，下载其余链接，生成并上传所有页面；静态首页名沿用上次的
            ConvertRun resume = new ConvertRun(ui);
            resume.Run(ssi.Id, true, false);
            Assert.False(resume.Processed.Canceled);
            Assert.Null(links.GetOnePage());
            Assert.Null(links.GetOneNoUploadPage());
            // All three pages end up uploaded across the two runs.
            Assert.Equal(3, links.GetUploadedPageCount());
            // index.html was taken, so the home page became index1.html, and the resume kept that
            // name.
            Assert.Equal(site.Root + "index1.html", StaticUrl(ssi, string.Empty));
            Assert.Equal("站点原有的首页", File.ReadAllText(Path.Combine(ftpHome, "index.html")));
            Assert.Contains("href=\"" + StaticUrl(ssi, "a.php?id=1") + "\"", Encoding.UTF8.GetString(Uploaded(ftpHome, StaticUrl(ssi, string.Empty))));
        }

        [Fact]
        public void Refused_ftp_login_makes_every_page_and_counts_each_upload_as_failed()
        {
            using TestFtpServer ftp = new TestFtpServer();
            // The server refuses "nobody", so every upload fails while conversion goes on.
            Site_SiteInfo ssi = AddSite(site, ftp.Address, string.Empty, "nobody");
            ConvertRun run = new ConvertRun(ui);
            run.Run(ssi.Id, false, false);

            Assert.False(run.Processed.Canceled);
            Assert.Equal(3, run.Processed.PageCount);
            Assert.Equal((0, 3, false), (run.Uploaded.SuccessedCount, run.Uploaded.FailedCount, run.Uploaded.Canceled));
            Assert.Equal("html", ConvertRun.GetSite(ssi.Id).RemoteHtmlPath);
            // All three static pages are still written to the local Html folder.
            Assert.Equal(3, Directory.GetFiles(ssi.LocalHtmlPath, "*.html", SearchOption.AllDirectories).Length);
            // Nothing reached the server's root.
            Assert.Empty(Directory.GetFileSystemEntries(ftp.RootPath));
        }

        [Fact]
        public void Cancel_while_the_remote_folder_is_prepared_ends_the_run_and_the_next_run_is_normal()
        {
            string ftpHome = Path.Combine(work, "ftproot");
            Directory.CreateDirectory(ftpHome);
            Site_SiteInfo ssi = AddSite(site, "127.0.0.1", ftpHome);
            ConvertRun run = new ConvertRun(ui);
            // Cancels right after InitRemoteHtmlPath, before its completion handler runs, so no
            // page is ever started.
            run.OnPreparing = r => r.DoCancel();
            run.Run(ssi.Id, false, false);
            Assert.True(run.Processed.Canceled);
            Assert.True(run.Uploaded.Canceled);
            Assert.Equal((0, 0), (run.sc.StartedPages, run.Processed.PageCount));

            // 同一转换页再次开始（同一个 SiteConverter，新的 FtpClient）
            run.OnPreparing = null;
            run.Run(ssi.Id, false, false);
            Assert.False(run.Processed.Canceled);
            Assert.Equal((3, 0, false), (run.Uploaded.SuccessedCount, run.Uploaded.FailedCount, run.Uploaded.Canceled));
        }

        [Fact]
        public void A_run_that_breaks_off_by_itself_reports_cancelled_and_ends_the_upload()
        {
            Site_SiteInfo ssi = AddSite(site, "127.0.0.1", work);
            // 网站的工作目录不能创建：同名的文件已在
            File.WriteAllText(ssi.LocalWorkPath, "x");
            ConvertRun run = new ConvertRun(ui);
            run.Run(ssi.Id, false, false);
            Assert.True(run.Processed.Canceled);
            Assert.Equal(0, run.sc.StartedPages);
            // The conversion ending this way still cancels the upload, so both signals arrive and
            // nothing stays busy.
            Assert.True(run.Uploaded.Canceled);
            Assert.False(run.sc.IsBusy || run.fc.IsBusy);
        }

        [Fact]
        public void Unregistered_site_is_limited_to_the_trial_pages()
        {
            // 一串相连的网页：p.php?n=0 → n=1 → … → n=119
            using TestSite chain = new TestSite(path =>
            {
                if (path == "/") return TestSite.Html("<a href=\"p.php?n=0\">0</a>");
                int n = int.Parse(path.Substring("/p.php?n=".Length));
                return n < 120 ? TestSite.Html("<a href=\"p.php?n=" + (n + 1) + "\">next</a>") : (null, null);
            });
            string ftpHome = Net.TempDir();
            Site_SiteInfo ssi = AddSite(chain, "127.0.0.1", ftpHome);
            ConvertRun run = new ConvertRun(ui);
            run.Run(ssi.Id, false, false);

            AllLinkSql links = AllLinkSql.Create(ssi.DbTableName);
            // An unregistered run collects only TRIAL_PAGE_LIMIT web pages and leaves no page
            // pending.
            Assert.Equal(SiteConverter.TRIAL_PAGE_LIMIT, links.GetWebPageCount());
            Assert.Null(links.GetOnePage());
            string last = links.GetStaticUrls()[chain.Root + "p.php?n=98"];
            // The static page for n=98 still links to n=99 by its dynamic address.
            Assert.Contains("href=\"" + chain.Root + "p.php?n=99\"", File.ReadAllText(Path.Combine(ftpHome, new Uri(last).AbsolutePath.TrimStart('/'))));

            // 已注册的网站没有页数限制
            run.Run(ssi.Id, false, true);
            Assert.Equal(121, links.GetWebPageCount());
            Directory.Delete(ftpHome, true);
        }

        [Fact]
        public void ClearPath_empties_or_removes_a_folder()
        {
            DirectoryInfo dir = new DirectoryInfo(Path.Combine(work, "clear"));
            Directory.CreateDirectory(Path.Combine(dir.FullName, "sub"));
            File.WriteAllText(Path.Combine(dir.FullName, "a.html"), "a");
            File.WriteAllText(Path.Combine(dir.FullName, "sub", "b.html"), "b");

            // With false, everything inside the folder is removed but the folder stays.
            SiteConverter.ClearPath(dir, false);
            Assert.True(dir.Exists);
            Assert.Empty(dir.GetFileSystemInfos());
            SiteConverter.ClearPath(dir, true);
            Assert.False(Directory.Exists(dir.FullName));
            // Clearing a folder that no longer exists returns without throwing.
            SiteConverter.ClearPath(dir, true);
        }
    }
}

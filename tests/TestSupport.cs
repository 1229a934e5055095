/*
 * Supplies the fixtures the tests run against. UiContext is a single-thread queue that plays the
 * WPF dispatcher. TestSite and TestFtpServer are a loopback HTTP site that serves pages from a
 * lookup function and an FTP server with anonymous login. ConvertRun drives a SiteConverter and an
 * FtpClient through one conversion: it reads the site from the database, sets up the FtpClient on
 * the UI thread, and blocks the test thread until both the conversion and the upload have
 * signalled that they are finished.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Access;
using FubarDev.FtpServer;
using FubarDev.FtpServer.FileSystem.DotNet;
using LANTANIA.BLLFactory;
using LANTANIA.ERL;
using LANTANIA.ERL.Common;
using Microsoft.Extensions.DependencyInjection;
using WySite;

// 测试共用程序旁边的同一个 SQLite 文件，所以依次运行
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DynamicSite2Html.Tests
{
    /// <summary>
    /// 测试中的界面线程：依次执行投递给它的回调，如同 WPF 的 Dispatcher。
    /// </summary>
    sealed class UiContext : SynchronizationContext
    {
        /// <summary>
        /// Actions run strictly one at a time, in the order they are added, on the single thread
        /// below.
        /// </summary>
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private readonly Thread thread;
        /// <summary>
        /// Keeps the most recent exception thrown by a queued action, so ConvertRun.Run can fail
        /// the test instead of losing it on this thread.
        /// </summary>
        public Exception Error;
        public int ThreadId => thread.ManagedThreadId;

        public UiContext()
        {
            thread = new Thread(() =>
            {
                // Installing this context on its own thread means that code started here, which
                // captures the current context, posts its callbacks back into this queue.
                SetSynchronizationContext(this);
                // Blocks waiting for work for as long as the process runs, because adding is never
                // completed; the background flag keeps this thread from holding the test process
                // open.
                foreach (Action a in queue.GetConsumingEnumerable())
                {
                    try { a(); } catch (Exception ex) { Error = ex; }
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Send is not overridden, so the base class runs such callbacks at once on the calling
        /// thread.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state) => queue.Add(() => d(state));
        public void Run(Action a) => queue.Add(a);
    }

    static class Net
    {
        public static int FreePort(IPAddress address)
        {
            // Port 0 lets the system choose an unused port; the listener is stopped at once so the
            // caller can bind that port.
            TcpListener l = new TcpListener(address, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static string TempDir()
        {
            // The GUID in "N" format is 32 hex digits without hyphens, so each call gets a new
            // folder under the temp path.
            string dir = Path.Combine(Path.GetTempPath(), "ds2h-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>
    /// 测试用的动态网站，在 127.0.0.1 上；Pages 按 路径?查询 给出内容类型和内容，没有的为 404。
    /// </summary>
    sealed class TestSite : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Called with the path and query, for example "/a.php?id=1"; a null body means the page is
        /// missing.
        /// </summary>
        public readonly Func<string, (string Type, byte[] Body)> Pages;
        public readonly string Authority;
        public string Root => "http://" + Authority + "/";

        public TestSite(Func<string, (string Type, byte[] Body)> pages)
        {
            Pages = pages;
            Authority = "127.0.0.1:" + Net.FreePort(IPAddress.Loopback);
            listener.Prefixes.Add(Root);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                // Closing the listener makes GetContext throw, which ends this thread.
                try { ctx = listener.GetContext(); } catch (Exception) { return; }
                var page = Pages(ctx.Request.Url.PathAndQuery);
                try
                {
                    // A missing page is answered 404 with an empty body.
                    ctx.Response.StatusCode = page.Body == null ? 404 : 200;
                    ctx.Response.ContentType = page.Type;
                    ctx.Response.OutputStream.Write(page.Body ?? new byte[0], 0, page.Body?.Length ?? 0);
                    ctx.Response.Close();
                }
                catch (Exception)
                {
                    // 只读了响应头的请求（非网页链接）可能已断开
                }
            }
        }

        /// <summary>
        /// Wraps HTML text as UTF-8 together with a matching content type.
        /// </summary>
        public static (string, byte[]) Html(string html) => ("text/html; charset=utf-8", Encoding.UTF8.GetBytes(html));

        public void Dispose() => listener.Close();
    }

    /// <summary>
    /// FTP 服务器，在 127.0.0.2 上（不是本机网络接口的地址），允许匿名登录。
    /// </summary>
    sealed class TestFtpServer : IDisposable
    {
        private readonly ServiceProvider provider;
        private readonly IFtpServerHost host;
        /// <summary>
        /// A fresh temp folder that the server exposes as its root, so tests can read uploaded
        /// files straight from disk.
        /// </summary>
        public readonly string RootPath = Net.TempDir();
        public readonly string Address;

        public TestFtpServer()
        {
            IPAddress ip = IPAddress.Parse("127.0.0.2");
            int port = Net.FreePort(ip);
            Address = "127.0.0.2:" + port;
            ServiceCollection services = new ServiceCollection();
            services.Configure<DotNetFileSystemOptions>(o => o.RootPath = RootPath);
            services.AddFtpServer(b => b.UseDotNetFileSystem().EnableAnonymousAuthentication());
            // The server is pinned to the address and to the port picked above, which make up
            // Address.
            services.Configure<FtpServerOptions>(o => { o.ServerAddress = "127.0.0.2"; o.Port = port; });
            provider = services.BuildServiceProvider();
            host = provider.GetRequiredService<IFtpServerHost>();
            // Blocks until the server is listening, so a test can connect as soon as the
            // constructor returns.
            host.StartAsync(CancellationToken.None).Wait();
        }

        public void Dispose()
        {
            host.StopAsync(CancellationToken.None).Wait();
            provider.Dispose();
            // Removes everything uploaded during the test.
            Directory.Delete(RootPath, true);
        }
    }

    /// <summary>
    /// 一次转换，按 pgConvert 的调用顺序：InitRemoteHtmlPath → 其事件中 DeletePrevHomePage、GetAvailibleHomePage、
    /// GetAllLink、SendOneFile → OnProcessComplete 时 HasRemainFiles = false 并 NotifyOneFile（中断时取消上传）。处理程序都在界面线程上。
    /// </summary>
    sealed class ConvertRun
    {
        /// <summary>
        /// One SiteConverter is kept for every Run, as on a conversion page that is started again.
        /// </summary>
        public readonly SiteConverter sc = new SiteConverter();
        /// <summary>
        /// Replaced on the UI thread at each Run; the handlers below read the field when they fire,
        /// so they always act on the client of the latest run.
        /// </summary>
        public FtpClient fc = new FtpClient();
        public ProcessCompleteEventArgs Processed;
        public AllFileUploadCompleteEventArgs Uploaded;
        /// <summary>
        /// The deleted count from the latest delete event, reported while old remote files are
        /// removed.
        /// </summary>
        public int DeletedRemoteFiles;
        // 远程目录准备中（InitRemoteHtmlPath 之后、其事件处理之前）在界面线程上调用，如在此时按下取消
        public Action<ConvertRun> OnPreparing;
        // 转换结束（OnProcessComplete）和上传结束（OnAllFileUploadComplete）
        private readonly CountdownEvent done = new CountdownEvent(2);
        private readonly UiContext ui;
        private Site_SiteInfo si;
        private bool isContinue;
        private bool isRegistered;

        /// <summary>
        /// The converter handlers are attached once here, because sc outlives every run, while the
        /// FtpClient handlers are attached per run in Run.
        /// </summary>
        public ConvertRun(UiContext ui, Action<ConvertRun> onPageStart = null)
        {
            this.ui = ui;
            // Keeps the new static home page in the in-memory site row.
            sc.OnUpdateHomePage += (s, e) => si.PrevStaticHomePage = e.HomePage;
            sc.OnPageStart += (s, e) => onPageStart?.Invoke(this);
            // Each generated static page adds one file to the current client's upload count;
            // Interlocked is used because the client may change the count from another thread.
            sc.OnGenOneStaticPage += (s, e) => Interlocked.Increment(ref fc.RemainFiles);
            sc.OnProcessComplete += (s, e) =>
            {
                Processed = e;
                done.Signal();
                // After a cancelled conversion the upload is cancelled too, so its completion
                // event still fires and Run is released.
                if (e.Canceled)
                {
                    fc.Cancel();
                }
                else
                {
                    // Otherwise the client is told that no more files will come, and woken so it
                    // can finish once the queued files are sent.
                    fc.HasRemainFiles = false;
                    fc.NotifyOneFile();
                }
            };
        }

        /// <summary>
        /// 从数据库读出网站（如 pgFrameConverter.InitSiteList），转换并等待上传结束
        /// </summary>
        public void Run(int siteId, bool isContinue, bool isRegistered)
        {
            // Read fresh from the database, so a second run sees the PrevStaticHomePage and
            // RemoteHtmlPath saved by the previous one.
            si = GetSite(siteId);
            this.isContinue = isContinue;
            this.isRegistered = isRegistered;
            done.Reset();
            ui.Run(() =>
            {
                fc = new FtpClient(si.FtpAddress, si.FtpUsername, si.FtpPassword, si.RemoteSitePathAsLocal);
                fc.OnDeleteOneRemoteFile += (s, e) => DeletedRemoteFiles = e.DeletedFilesCount;
                fc.OnInitRemoteHtmlPathComplete += InitRemoteHtmlPathComplete;
                fc.OnAllFileUploadComplete += (s, e) => { Uploaded = e; sc.CleanUp(); done.Signal(); };
                // Gets the count of pages already uploaded from the site's link table, for use
                // when continuing.
                fc.InitRemoteHtmlPath(si.RemoteHtmlPath, isContinue, AllLinkSql.Create(si.DbTableName).GetUploadedPageCount());
                OnPreparing?.Invoke(this);
            });
            // Fails after 120 seconds without both signals, or when an action on the UI thread
            // threw.
            if (!done.Wait(TimeSpan.FromSeconds(120)) || ui.Error != null)
            {
                throw new Exception("转换未结束", ui.Error);
            }
        }

        public void DoCancel()
        {
            sc.Cancel();
            fc.Cancel();
        }

        /// <summary>
        /// Follows the page's order: with a fresh run, the saved home page value is cleared, the
        /// old remote home page is deleted and a free name is chosen. A continued run keeps the
        /// name from the last run. Then the remote path is stored, link collection starts and the
        /// upload loop begins on the site's link table.
        /// </summary>
        private void InitRemoteHtmlPathComplete(object sender, InitRemoteHtmlPathCompleteEventArgs e)
        {
            string staticHomePage;
            if (!isContinue)
            {
                Update(si.Id, Site_SiteInfo.ColumnName.PrevStaticHomePage, string.Empty);
                fc.DeletePrevHomePage(si.PrevStaticHomePage);
                staticHomePage = fc.GetAvailibleHomePage();
            }
            else
            {
                staticHomePage = si.PrevStaticHomePage;
            }
            // The remote folder chosen by the client, for example "html", which is saved so later
            // runs can read it.
            Update(si.Id, Site_SiteInfo.ColumnName.RemoteHtmlPath, e.RemoteHtmlPath);
            sc.GetAllLink(si.DbTableName, si.HomePage, staticHomePage, si.Authority, si.LocalWorkPath, si.LocalHtmlPath, e.RemoteHtmlPath, isRegistered, isContinue);
            fc.SendOneFile(si.DbTableName);
        }

        /// <summary>
        /// Reads one site by Id, with the same call the page list uses.
        /// </summary>
        public static Site_SiteInfo GetSite(int id)
        {
            QueryValue qv = new QueryValue();
            qv.Add(new QueryValueInfo(Site_SiteInfo.ColumnName.Id, id));
            return BLLServiceProvider.GetBLLSiteInfo().GetSiteInfoList(1, 0, qv, null, null)[0];
        }

        /// <summary>
        /// Writes one column of one site, picked by Id.
        /// </summary>
        private static void Update(int id, Site_SiteInfo.ColumnName column, string value)
        {
            QueryValue qv = new QueryValue();
            qv.Add(new QueryValueInfo(Site_SiteInfo.ColumnName.Id, id));
            ColValList cvl = new ColValList();
            cvl.Add(new ColValPair(column, value));
            BLLServiceProvider.GetBLLSiteInfo().Update(cvl, qv);
        }
    }
}

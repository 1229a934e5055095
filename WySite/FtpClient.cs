/*
 * Moves generated static pages to a site's server, either over FTP or, when the address names this
 * machine, by copying under the folder in m_RemoteSitePathAsLocal. A run calls InitRemoteHtmlPath
 * first to pick or clear the remote folder, then SendOneFile. Its loop takes unuploaded pages from
 * the link table while the generator keeps adding them, raising RemainFiles, calling NotifyOneFile
 * and finally setting HasRemainFiles to false. Both steps work on their own background thread and
 * post events to the SynchronizationContext captured when they were called. Cancel ends the loop,
 * and m_Canceled is never cleared, so one instance serves one run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using Access;

namespace WySite
{
    /// <summary>
    /// 把静态页面上传到网站的 FTP 服务器；FTP 服务器在本机运行时，改为复制到本地 FTP 主目录。
    /// InitRemoteHtmlPath 和 SendOneFile 工作在后台线程，事件在调用线程的同步上下文中引发。
    /// </summary>
    public class FtpClient
    {
        private const string FTP_PROTOCOL = "ftp://";

        #region 事件
        public event OneFileUploadCompleteEventHandler OnOneFileUploadComplete;
        public event AllFileUploadCompleteEventHandler OnAllFileUploadComplete;
        public event DeleteOneRemoteFileEventHandler OnDeleteOneRemoteFile;
        public event InitRemoteHtmlPathCompleteEventHandler OnInitRemoteHtmlPathComplete;
        #endregion

        /// <summary>
        /// 已生成而未上传的页面数：每生成一页，调用方加一；每上传一页减一
        /// </summary>
        public int RemainFiles;

        /// <summary>
        /// Volatile because the generator writes it on one thread while the upload loop reads it on
        /// another.
        /// </summary>
        private volatile bool m_HasRemainFiles = true;
        /// <summary>
        /// 是否还会有新生成的页面；为 false 且没有未上传的页面时，上传结束
        /// </summary>
        public bool HasRemainFiles
        {
            get { return m_HasRemainFiles; }
            set { m_HasRemainFiles = value; }
        }

        /// <summary>
        /// Set on the caller's thread when work starts and cleared inside the posted completion
        /// callback, so it flips back on the context's thread.
        /// </summary>
        public bool IsBusy { get; private set; }

        private string m_Address;
        private string m_Username;
        private string m_Password;
        private string m_RemoteSitePathAsLocal;
        private bool m_IsLocal;
        /// <summary>
        /// Set by Cancel from the caller and read by the upload loop on its own thread.
        /// </summary>
        private volatile bool m_Canceled;
        private SynchronizationContext m_Context;
        /// <summary>
        /// Lets NotifyOneFile and Cancel wake the loop early from its 500 ms wait; it resets
        /// automatically, so one Set releases one wait.
        /// </summary>
        private AutoResetEvent m_FileEvent = new AutoResetEvent(false);

        public FtpClient()
            : this(string.Empty, string.Empty, string.Empty, string.Empty)
        {
        }

        public FtpClient(string Address, string Username, string Password, string RemoteSitePathAsLocal)
        {
            m_Address = Address.Trim();
            if (m_Address.StartsWith(FTP_PROTOCOL, StringComparison.OrdinalIgnoreCase))
            {
                m_Address = m_Address.Substring(FTP_PROTOCOL.Length);
            }
            m_Address = m_Address.TrimEnd('/');
            m_Username = Username;
            m_Password = Password;
            m_RemoteSitePathAsLocal = RemoteSitePathAsLocal;
            // IsLocalServer gets the raw Address because it strips the scheme itself.
            m_IsLocal = IsLocalServer(Address);
        }

        #region 静态方法
        /// <summary>
        /// 能否登录并列出根目录
        /// </summary>
        public static bool IsValid(string Address, string Username, string Password)
        {
            try
            {
                FtpClient fc = new FtpClient(Address, Username, Password, string.Empty);
                // Forced to FTP, so a server on this machine is also checked by a real login and
                // listing.
                fc.m_IsLocal = false;
                fc.ListNames(string.Empty);
                return true;
            }
            catch (Exception)
            {
                // Any failure, from name lookup to a refused login, counts as invalid.
                return false;
            }
        }

        /// <summary>
        /// 地址是否为本机的主机名或本机网络接口的地址
        /// </summary>
        public static bool IsLocalServer(string Address)
        {
            string strHost = Address.Trim();
            if (strHost.StartsWith(FTP_PROTOCOL, StringComparison.OrdinalIgnoreCase))
            {
                strHost = strHost.Substring(FTP_PROTOCOL.Length);
            }
            strHost = strHost.Split('/')[0].Split(':')[0];
            if (string.Equals(strHost, Dns.GetHostName(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses)
                {
                    // Compared as the address's text form, so the host must be written the same
                    // way.
                    if (ua.Address.ToString() == strHost)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        #endregion

        #region 远程目录及首页
        /// <summary>
        /// 准备远程静态页面目录：为空时取一个服务器上没有的目录名；不续传时删除先前上传到其中的文件；目录不存在时创建。
        /// </summary>
        public void InitRemoteHtmlPath(string RemoteHtmlPath, bool IsContinue, int UploadedCount)
        {
            // Set before the thread starts, so a caller checking IsBusy right after this call sees
            // true.
            IsBusy = true;
            // Captured on the calling thread, where Post later delivers the events.
            m_Context = SynchronizationContext.Current;
            Start(delegate()
            {
                string strPath = RemoteHtmlPath;
                try
                {
                    List<string> names = ListNames(string.Empty);
                    if (string.IsNullOrEmpty(strPath))
                    {
                        // A root holding html and html1 yields html2.
                        strPath = GetFreeName(names, "html", string.Empty);
                    }
                    if (!names.Contains(strPath))
                    {
                        MakeDirectory(strPath);
                    }
                    else if (!IsContinue)
                    {
                        int iDeleted = 0;
                        // Only the folder's direct entries are removed.
                        foreach (string name in ListNames(strPath))
                        {
                            DeleteFile(strPath + "/" + name);
                            // A new args object is made per file, because the posted handler may
                            // run after iDeleted has moved on.
                            DeleteOneRemoteFileEventArgs e = new DeleteOneRemoteFileEventArgs();
                            e.DeletedFilesCount = ++iDeleted;
                            Post(delegate { if (OnDeleteOneRemoteFile != null) OnDeleteOneRemoteFile(this, e); });
                        }
                    }
                }
                catch (Exception)
                {
                    // 服务器不可用时照常继续，上传时各页面计为失败
                    if (string.IsNullOrEmpty(strPath))
                    {
                        // With no listing, the name html is chosen without checking.
                        strPath = GetFreeName(new List<string>(), "html", string.Empty);
                    }
                }
                InitRemoteHtmlPathCompleteEventArgs args = new InitRemoteHtmlPathCompleteEventArgs();
                args.RemoteHtmlPath = strPath;
                // IsBusy is cleared in the posted callback, so it changes on the same thread that
                // raises the event.
                Post(delegate
                {
                    IsBusy = false;
                    if (OnInitRemoteHtmlPathComplete != null) OnInitRemoteHtmlPathComplete(this, args);
                });
            });
        }

        /// <summary>
        /// 从服务器根目录删除先前的静态首页（绝对地址或文件名），为空时什么也不做
        /// </summary>
        public void DeletePrevHomePage(string Url)
        {
            if (string.IsNullOrEmpty(Url))
            {
                return;
            }
            try
            {
                DeleteFile(Url.Substring(Url.LastIndexOf('/') + 1));
            }
            catch (Exception)
            {
                // 先前的首页已不在服务器上
            }
        }

        /// <summary>
        /// 服务器根目录下还没有的首页文件名
        /// </summary>
        public string GetAvailibleHomePage()
        {
            try
            {
                // Runs on the calling thread and tries index.html, then index1.html, index2.html
                // and so on.
                return GetFreeName(ListNames(string.Empty), "index", ".html");
            }
            catch (Exception)
            {
                // Without a listing the first candidate, index.html, is returned.
                return GetFreeName(new List<string>(), "index", ".html");
            }
        }
        #endregion

        #region 上传
        /// <summary>
        /// 上传链接表中已生成而未上传的页面；HasRemainFiles 为 true 时等待新生成的页面（NotifyOneFile 唤醒）
        /// </summary>
        public void SendOneFile(string TableName)
        {
            // Create makes sure the link table exists before the loop queries it.
            Send(AllLinkSql.Create(TableName));
        }

        /// <summary>
        /// 上传链接表中已生成而未上传的页面，不再等待新页面
        /// </summary>
        public void SendFiles(AllLinkSql AllPages)
        {
            // Cleared first, so the loop stops once the table has no unuploaded page instead of
            // waiting for more.
            HasRemainFiles = false;
            Send(AllPages);
        }

        public void NotifyOneFile()
        {
            // Wakes the loop so a new page is picked up without waiting out the 500 ms poll.
            m_FileEvent.Set();
        }

        public void Cancel()
        {
            m_Canceled = true;
            // The Set also wakes a waiting loop, which then sees m_Canceled and stops.
            m_FileEvent.Set();
        }

        /// <summary>
        /// 每次转换用一个新的 FtpClient：准备远程目录时按下的取消也使上传结束
        /// </summary>
        private void Send(AllLinkSql AllPages)
        {
            IsBusy = true;
            m_Context = SynchronizationContext.Current;
            Start(delegate()
            {
                int iSuccess = 0;
                int iFailed = 0;
                bool bBroken = false;
                try
                {
                    while (!m_Canceled)
                    {
                        // 先读标志再查表：标志为 false 时，所有页面已在表中
                        bool bMore = HasRemainFiles;
                        PageUrlPair page = AllPages.GetOneNoUploadPage();
                        if (page == null)
                        {
                            if (!bMore)
                            {
                                break;
                            }
                            // Waits up to 500 ms, or until NotifyOneFile or Cancel, then checks
                            // the table again.
                            m_FileEvent.WaitOne(500);
                            continue;
                        }
                        bool bOk = true;
                        try
                        {
                            // The remote path is the static URL's path, unescaped and without its
                            // leading slash: a path of /html/a%20b.html uploads to html/a b.html.
                            Upload(page.HtmlFile, Uri.UnescapeDataString(new Uri(page.StaticUrl).AbsolutePath.TrimStart('/')));
                        }
                        catch (Exception)
                        {
                            bOk = false;
                        }
                        // A failed page is stored as 2, so GetOneNoUploadPage moves on to the next
                        // page instead of returning this one again.
                        AllPages.SetUploaded(page.Id, bOk);
                        // Interlocked because the generator changes the counter from its own
                        // thread.
                        Interlocked.Decrement(ref RemainFiles);
                        FileUploadCompleteEventArgs e = new FileUploadCompleteEventArgs();
                        // Only the counter for this outcome advances; after 3 successes, a failure
                        // reports 3 and 1.
                        e.SuccessCount = bOk ? ++iSuccess : iSuccess;
                        e.FailedCount = bOk ? iFailed : ++iFailed;
                        Post(delegate { if (OnOneFileUploadComplete != null) OnOneFileUploadComplete(this, e); });
                    }
                }
                catch (Exception)
                {
                    // An error outside a single upload, such as a database failure, ends the run
                    // and is reported as canceled.
                    bBroken = true;
                }
                AllFileUploadCompleteEventArgs args = new AllFileUploadCompleteEventArgs();
                args.SuccessedCount = iSuccess;
                args.FailedCount = iFailed;
                args.Canceled = m_Canceled || bBroken;
                Post(delegate
                {
                    IsBusy = false;
                    if (OnAllFileUploadComplete != null) OnAllFileUploadComplete(this, args);
                });
            });
        }
        #endregion

        #region 远程操作：FTP 或本地 FTP 主目录
        private List<string> ListNames(string Dir)
        {
            List<string> names = new List<string>();
            if (m_IsLocal)
            {
                // Files and subfolders alike are listed by name.
                foreach (FileSystemInfo fsi in new DirectoryInfo(LocalPath(Dir)).GetFileSystemInfos())
                {
                    names.Add(fsi.Name);
                }
                return names;
            }
            using (WebResponse resp = CreateRequest(Dir, WebRequestMethods.Ftp.ListDirectory).GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
            {
                string strLine;
                while ((strLine = sr.ReadLine()) != null)
                {
                    strLine = strLine.Trim().TrimEnd('/');
                    strLine = strLine.Substring(strLine.LastIndexOf('/') + 1);
                    // 有的服务器也列出 . 和 ..
                    if (strLine != string.Empty && strLine != "." && strLine != "..")
                    {
                        names.Add(strLine);
                    }
                }
            }
            return names;
        }

        private void DeleteFile(string RemotePath)
        {
            if (m_IsLocal)
            {
                File.Delete(LocalPath(RemotePath));
                return;
            }
            // The response is closed only to finish the command; a server error surfaces as an
            // exception from GetResponse.
            CreateRequest(RemotePath, WebRequestMethods.Ftp.DeleteFile).GetResponse().Close();
        }

        private void MakeDirectory(string RemotePath)
        {
            if (m_IsLocal)
            {
                // Also creates any missing parent folders.
                Directory.CreateDirectory(LocalPath(RemotePath));
                return;
            }
            CreateRequest(RemotePath, WebRequestMethods.Ftp.MakeDirectory).GetResponse().Close();
        }

        private void Upload(string LocalFile, string RemotePath)
        {
            if (m_IsLocal)
            {
                string strTarget = LocalPath(RemotePath);
                // Parent folders are created so a nested remote path is copied in one step. The
                // FTP branch below creates none, so the remote folder must already exist.
                Directory.CreateDirectory(Path.GetDirectoryName(strTarget));
                File.Copy(LocalFile, strTarget, true);
                return;
            }
            // The whole file is read into memory so ContentLength can be set before sending.
            byte[] bytes = File.ReadAllBytes(LocalFile);
            FtpWebRequest req = CreateRequest(RemotePath, WebRequestMethods.Ftp.UploadFile);
            req.ContentLength = bytes.Length;
            using (Stream s = req.GetRequestStream())
            {
                s.Write(bytes, 0, bytes.Length);
            }
            req.GetResponse().Close();
        }

        private FtpWebRequest CreateRequest(string RemotePath, string Method)
        {
            FtpWebRequest req = (FtpWebRequest)WebRequest.Create(FTP_PROTOCOL + m_Address + "/" + RemotePath);
            req.Method = Method;
            req.Credentials = new NetworkCredential(m_Username, m_Password);
            req.UseBinary = true;
            req.UsePassive = true;
            // Without keep-alive, each request opens and closes its own control connection.
            req.KeepAlive = false;
            return req;
        }

        private string LocalPath(string RemotePath)
        {
            // html/a.html becomes html and a.html joined with the platform's separator under
            // m_RemoteSitePathAsLocal.
            return Path.Combine(m_RemoteSitePathAsLocal, RemotePath.Replace('/', Path.DirectorySeparatorChar));
        }
        #endregion

        private static string GetFreeName(List<string> Names, string Prefix, string Extension)
        {
            string strName = Prefix + Extension;
            // Numbering starts at 1, so with index.html and index1.html taken, index2.html is
            // returned.
            for (int i = 1; Names.Contains(strName); i++)
            {
                strName = Prefix + i + Extension;
            }
            return strName;
        }

        private static void Start(ThreadStart Work)
        {
            Thread t = new Thread(Work);
            // A background thread, so a running upload does not keep the process alive on exit.
            t.IsBackground = true;
            t.Start();
        }

        private void Post(SendOrPostCallback Callback)
        {
            if (m_Context != null)
            {
                m_Context.Post(Callback, null);
            }
            else
            {
                // With no context the handler runs on the worker thread.
                Callback(null);
            }
        }
    }
}

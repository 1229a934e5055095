/*
 * Keeps the crawl, build and upload progress of one site in its own link table. Links enter as
 * pending through AddLink, the downloader marks each one's State, page generation fills HtmlFile,
 * and the uploader sets Uploaded. Each phase finds its work by querying the columns the previous
 * phase wrote. Single-row lookups return the lowest Id first, so pages are handled in the order
 * they were added, and every method opens its own connection through SqliteHelper.
 */
using System;
using System.Collections.Generic;
using LANTANIA.DAL;
using WySite;

namespace Access
{
    /// <summary>
    /// 一个网站的链接表（在程序的 SQLite 文件中）。
    /// State：0 待下载，1 网页，2 非网页，3 无效链接，4 超出试用页数未下载。
    /// Uploaded：0 未上传，1 已上传，2 上传失败。
    /// </summary>
    public class AllLinkSql
    {
        public const int STATE_PENDING = 0;
        public const int STATE_WEB_PAGE = 1;
        public const int STATE_NOT_WEB_PAGE = 2;
        public const int STATE_INVALID = 3;
        public const int STATE_SKIPPED = 4;

        /// <summary>
        /// Holds the table name already wrapped in double quotes, ready to paste into SQL.
        /// </summary>
        private string m_Table;

        private AllLinkSql(string TableName)
        {
            // 表名由 Site_SiteInfo.DbTableName 给出，不是用户输入
            m_Table = "\"" + TableName + "\"";
        }

        /// <summary>
        /// Creates the table on the way, so the other methods can run at once.
        /// </summary>
        public static AllLinkSql Create(string TableName)
        {
            AllLinkSql als = new AllLinkSql(TableName);
            als.Open();
            return als;
        }

        /// <summary>
        /// 表不存在时建表
        /// </summary>
        public void Open()
        {
            SqliteHelper.Execute("CREATE TABLE IF NOT EXISTS " + m_Table + " (Id INTEGER PRIMARY KEY AUTOINCREMENT, Url TEXT NOT NULL UNIQUE," +
                " State INTEGER NOT NULL DEFAULT 0, IsHomePage INTEGER NOT NULL DEFAULT 0, StaticUrl TEXT NOT NULL DEFAULT ''," +
                " LocalFile TEXT NOT NULL DEFAULT '', HtmlFile TEXT NOT NULL DEFAULT '', Uploaded INTEGER NOT NULL DEFAULT 0)");
        }

        public void Clear()
        {
            SqliteHelper.Execute("DELETE FROM " + m_Table);
        }

        /// <summary>
        /// 加入待下载的链接，已有的链接不重复加入
        /// </summary>
        public void AddLink(string Url, bool IsHomePage)
        {
            // The UNIQUE Url makes a repeat do nothing: the first row's State and IsHomePage stay,
            // even when the repeat passes true.
            SqliteHelper.Execute("INSERT OR IGNORE INTO " + m_Table + " (Url, IsHomePage) VALUES (@p0, @p1)", Url, IsHomePage ? 1 : 0);
        }

        #region 下载
        /// <summary>
        /// 一个待下载的链接，没有时为 null
        /// </summary>
        public PageUrlPair GetOnePage()
        {
            return GetOne("State = @p0", STATE_PENDING);
        }

        public void SetWebPage(int Id, string LocalFile, string StaticUrl)
        {
            // Records where the downloaded page was saved and the static address it will get.
            SqliteHelper.Execute("UPDATE " + m_Table + " SET State = @p0, LocalFile = @p1, StaticUrl = @p2 WHERE Id = @p3", STATE_WEB_PAGE, LocalFile, StaticUrl, Id);
        }

        public void SetState(int Id, int State)
        {
            SqliteHelper.Execute("UPDATE " + m_Table + " SET State = @p0 WHERE Id = @p1", State, Id);
        }

        /// <summary>
        /// 试用版到达页数上限：其余待下载的链接不再下载，保留动态地址
        /// </summary>
        public void SkipPendingPages()
        {
            // Every pending link becomes state 4 in one statement; links in other states are
            // untouched.
            SqliteHelper.Execute("UPDATE " + m_Table + " SET State = @p0 WHERE State = @p1", STATE_SKIPPED, STATE_PENDING);
        }

        public int GetWebPageCount()
        {
            return Count("State = @p0", STATE_WEB_PAGE);
        }
        #endregion

        #region 生成静态页面
        /// <summary>
        /// 尚未生成静态页面的网页
        /// </summary>
        public List<PageUrlPair> GetNotMadePages()
        {
            // An empty HtmlFile marks a page not yet generated until SetMade fills it.
            return Select("State = @p0 AND HtmlFile = ''", STATE_WEB_PAGE);
        }

        /// <summary>
        /// 动态地址 → 静态地址
        /// </summary>
        public Dictionary<string, string> GetStaticUrls()
        {
            Dictionary<string, string> map = new Dictionary<string, string>();
            foreach (PageUrlPair page in Select("State = @p0", STATE_WEB_PAGE))
            {
                // Url is unique, so no key is overwritten.
                map[page.DynamicUrl] = page.StaticUrl;
            }
            return map;
        }

        public void SetMade(int Id, string HtmlFile)
        {
            SqliteHelper.Execute("UPDATE " + m_Table + " SET HtmlFile = @p0 WHERE Id = @p1", HtmlFile, Id);
        }

        public PageUrlPair GetHomePage()
        {
            // Returns the lowest-Id row flagged as home page, or null.
            return GetOne("IsHomePage = @p0", 1);
        }
        #endregion

        #region 上传
        /// <summary>
        /// 一个已生成而未上传的静态页面，没有时为 null
        /// </summary>
        public PageUrlPair GetOneNoUploadPage()
        {
            // Only Uploaded 0 is picked, so a page marked failed (2) is not tried again.
            return GetOne("State = @p0 AND HtmlFile <> '' AND Uploaded = 0", STATE_WEB_PAGE);
        }

        public void SetUploaded(int Id, bool Success)
        {
            // True stores 1 and false stores 2.
            SqliteHelper.Execute("UPDATE " + m_Table + " SET Uploaded = @p0 WHERE Id = @p1", Success ? 1 : 2, Id);
        }

        public int GetUploadedPageCount()
        {
            return Count("Uploaded = @p0", 1);
        }
        #endregion

        private PageUrlPair GetOne(string Where, params object[] Values)
        {
            // ORDER BY and LIMIT are appended to the fragment, so callers pass only conditions.
            List<PageUrlPair> pages = Select(Where + " ORDER BY Id LIMIT 1", Values);
            return pages.Count > 0 ? pages[0] : null;
        }

        private List<PageUrlPair> Select(string Where, params object[] Values)
        {
            List<PageUrlPair> pages = new List<PageUrlPair>();
            foreach (Dictionary<string, object> row in SqliteHelper.Query("SELECT * FROM " + m_Table + " WHERE " + Where, Values))
            {
                PageUrlPair page = new PageUrlPair();
                // Integers come back as Int64, hence Convert. State and Uploaded are not copied
                // into the pair.
                page.Id = Convert.ToInt32(row["Id"]);
                page.DynamicUrl = (string)row["Url"];
                page.StaticUrl = (string)row["StaticUrl"];
                page.IsHomePage = Convert.ToInt32(row["IsHomePage"]) == 1;
                page.LocalFile = (string)row["LocalFile"];
                page.HtmlFile = (string)row["HtmlFile"];
                pages.Add(page);
            }
            return pages;
        }

        private int Count(string Where, params object[] Values)
        {
            return Convert.ToInt32(SqliteHelper.Scalar("SELECT COUNT(*) FROM " + m_Table + " WHERE " + Where, Values));
        }
    }
}

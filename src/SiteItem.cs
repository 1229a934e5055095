/*
 * Holds one site row for the page list, along with the WPF page and tab that show its conversion.
 * The list shows an item through ToString, which passes on to Content, so what a row displays
 * depends only on what Content is set to.
 */
using System.Windows.Controls;
using WyWpfCtrlLib;

namespace WySite
{
    /// <summary>
    /// 页面列表中的一个网站，及其转换页和转换页所在的选项卡。
    /// </summary>
    public class SiteItem
    {
        public int Id { get; set; }
        public string SiteName { get; set; }
        public string HomePage { get; set; }
        public string AdminPage { get; set; }
        public string Authority { get; set; }
        public string WorkPath { get; set; }
        public string HtmlPath { get; set; }
        public string FtpAddress { get; set; }
        public string FtpUsername { get; set; }
        public string FtpPassword { get; set; }
        public string PrevStaticHomePage { get; set; }
        public string RemoteSitePathAsLocal { get; set; }
        public string dbTableName { get; set; }
        public string RemoteHtmlPath { get; set; }
        public bool IsRegistered { get; set; }

        /// <summary>
        /// 网站的转换页，未打开时为 null
        /// </summary>
        public Page ConvertPage { get; set; }
        /// <summary>
        /// 转换页所在的选项卡及其容器
        /// </summary>
        public WyTabItem ti { get; set; }
        /// <summary>
        /// The tab control that holds ti, kept so the conversion tab can be reached from the site.
        /// </summary>
        public TabControl tc { get; set; }

        /// <summary>
        /// 列表项显示的内容
        /// </summary>
        public object Content { get; set; }

        public override string ToString()
        {
            // Gives an empty string instead of null when Content is unset, so the list shows a
            // blank row for such an item.
            return Content == null ? string.Empty : Content.ToString();
        }
    }
}

/*
 * Maps one row of Site_SiteInfo, whose Authority must be unique, and provides a list type for
 * query results.
 */
using System.Collections.Generic;

namespace LANTANIA.ERL
{
    /// <summary>
    /// 一个网站，DbTableName 是其链接表的表名。
    /// </summary>
    public class Site_SiteInfo : BaseTable
    {
        /// <summary>
        /// Each member's name is written as a column name in WHERE, SET and ORDER BY, so it must
        /// match a property and a column exactly.
        /// </summary>
        public enum ColumnName
        {
            Id,
            SiteName,
            HomePage,
            AdminPage,
            Authority,
            LocalWorkPath,
            LocalHtmlPath,
            FtpAddress,
            FtpUsername,
            FtpPassword,
            RemoteSitePathAsLocal,
            PrevStaticHomePage,
            RemoteHtmlPath,
            DbTableName
        }

        /// <summary>
        /// Stays zero until BLLSiteInfo.Add sets it from the id that Insert returns.
        /// </summary>
        public int Id { get; set; }
        public string SiteName { get; set; }
        public string HomePage { get; set; }
        public string AdminPage { get; set; }
        public string Authority { get; set; }
        public string LocalWorkPath { get; set; }
        [Column(MaxLength = 255)]
        public string LocalHtmlPath { get; set; }
        public string FtpAddress { get; set; }
        public string FtpUsername { get; set; }
        public string FtpPassword { get; set; }
        public string RemoteSitePathAsLocal { get; set; }
        public string PrevStaticHomePage { get; set; }
        public string RemoteHtmlPath { get; set; }
        /// <summary>
        /// Filled by BLLSiteInfo.Add as Site_Link_ plus Id. An empty value means no link table is
        /// dropped on delete.
        /// </summary>
        public string DbTableName { get; set; }
    }

    public class SiteInfoList : List<Site_SiteInfo>
    {
    }
}

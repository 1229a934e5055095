/*
 * Manages the site list in Site_SiteInfo and asks the authorization server about sites in the
 * background. Adding a site also names its link table Site_Link_ plus its Id, and deleting sites
 * drops those tables first. The Begin methods run the server call on a thread-pool thread and
 * raise the matching private event on the caller's SynchronizationContext. Handlers must therefore
 * be registered on the same instance, through the Add...Handler methods, before the result
 * arrives.
 */
using System;
using System.Threading;
using LANTANIA.DAL;
using LANTANIA.ERL;
using LANTANIA.ERL.Common;
using LANTANIA.IBLL;
using LANTANIA.Stubs;
using Microsoft.Data.Sqlite;

namespace LANTANIA.BLL
{
    public class BLLSiteInfo : IBLLSiteInfo
    {
        /// <summary>
        /// Private, so handlers can be attached only through AddNewSiteAuthorizedHandler, and
        /// nothing here detaches them.
        /// </summary>
        private event SiteAuthorizedEventHandler SiteAuthorized;
        private event RegisterRequestSubmitEventHandler RegisterRequestSubmit;

        #region 网站列表
        public SiteInfoList GetSiteInfoList()
        {
            return GetSiteInfoList(0, 0, null, null, null);
        }

        public SiteInfoList GetSiteInfoList(int Top, int Start, QueryValue Where, Site_SiteInfo.ColumnName? OrderBy, bool? Desc)
        {
            SiteInfoList sil = new SiteInfoList();
            // The default order is Id ascending, and Top 0 means no row limit.
            sil.AddRange(SqliteHelper.Select<Site_SiteInfo>(Top, Start, Where, OrderBy ?? Site_SiteInfo.ColumnName.Id, Desc ?? false));
            return sil;
        }

        public bool Exists(string Authority)
        {
            QueryValue qv = new QueryValue();
            qv.Add(new QueryValueInfo(Site_SiteInfo.ColumnName.Authority, Authority));
            return GetSiteInfoList(1, 0, qv, null, null).Count > 0;
        }

        public bool ExistsOther(string Authority, int Id)
        {
            // True when a row other than Id already holds this Authority, e.g. site 3 being given
            // the Authority of site 5.
            return Convert.ToInt32(SqliteHelper.Scalar("SELECT COUNT(*) FROM Site_SiteInfo WHERE Authority = @p0 AND Id <> @p1", Authority, Id)) > 0;
        }

        public OperationResult Add(Site_SiteInfo SiteInfo)
        {
            try
            {
                SiteInfo.Id = SqliteHelper.Insert(SiteInfo);
                // The link table name needs the Id, which exists only after the insert; Id 7 gives
                // Site_Link_7. A null string property was stored as an empty string.
                SiteInfo.DbTableName = "Site_Link_" + SiteInfo.Id;
                SqliteHelper.Execute("UPDATE Site_SiteInfo SET DbTableName = @p0 WHERE Id = @p1", SiteInfo.DbTableName, SiteInfo.Id);
                return new OperationResult(true, string.Empty);
            }
            catch (SqliteException ex)
            {
                // A duplicate Authority breaks the UNIQUE constraint and ends here as a failed
                // result.
                return new OperationResult(false, "添加网站失败：" + ex.Message);
            }
        }

        public OperationResult Update(ColValList Values, QueryValue Where)
        {
            try
            {
                // Zero affected rows means the Where matched no site. A null Where updates every
                // site.
                if (SqliteHelper.Update("Site_SiteInfo", Values, Where) == 0)
                {
                    return new OperationResult(false, "网站不存在");
                }
                return new OperationResult(true, string.Empty);
            }
            catch (SqliteException ex)
            {
                return new OperationResult(false, "修改网站失败：" + ex.Message);
            }
        }

        public OperationResult Delete(QueryValue Where)
        {
            try
            {
                // Each matched site's link table is dropped before its row is removed, because the
                // row holds the table name.
                foreach (Site_SiteInfo si in GetSiteInfoList(0, 0, Where, null, null))
                {
                    if (si.DbTableName != string.Empty)
                    {
                        SqliteHelper.Execute("DROP TABLE IF EXISTS \"" + si.DbTableName + "\"");
                    }
                }
                // A null Where deletes every site.
                SqliteHelper.Delete("Site_SiteInfo", Where);
                return new OperationResult(true, string.Empty);
            }
            catch (SqliteException ex)
            {
                return new OperationResult(false, "删除网站失败：" + ex.Message);
            }
        }
        #endregion

        #region 授权及注册请求（制作方的服务器）
        public void AddNewSiteAuthorizedHandler(SiteAuthorizedEventHandler Handler)
        {
            // Removing first keeps a single copy, so registering the same handler twice still
            // calls it once.
            SiteAuthorized -= Handler;
            SiteAuthorized += Handler;
        }

        public void BeginAuthorizeSite(string Authority)
        {
            // Captured before queuing, so the result can be posted back to the caller's context.
            SynchronizationContext context = SynchronizationContext.Current;
            ThreadPool.QueueUserWorkItem(delegate
            {
                // The server call blocks this pool thread, not the caller.
                SiteAuthorizedEventArgs e = new SiteAuthorizedEventArgs(Authority, RegisterServer.AuthorizeSite(Authority));
                Post(context, delegate
                {
                    if (SiteAuthorized != null) SiteAuthorized(this, e);
                });
            });
        }

        public void AddRegisterRequestSubmitHandler(RegisterRequestSubmitEventHandler Handler)
        {
            RegisterRequestSubmit -= Handler;
            RegisterRequestSubmit += Handler;
        }

        public void BeginSubmitSiteRegisterInfo(SiteRegisterInfo Info)
        {
            SynchronizationContext context = SynchronizationContext.Current;
            ThreadPool.QueueUserWorkItem(delegate
            {
                RegisterRequestSubmitEventArgs e = new RegisterRequestSubmitEventArgs(Info.Authority, RegisterServer.SubmitSiteRegisterInfo(Info));
                Post(context, delegate
                {
                    if (RegisterRequestSubmit != null) RegisterRequestSubmit(this, e);
                });
            });
        }

        /// <summary>
        /// 在调用线程的同步上下文中执行；没有同步上下文时就地执行
        /// </summary>
        private static void Post(SynchronizationContext Context, SendOrPostCallback Callback)
        {
            if (Context != null)
            {
                Context.Post(Callback, null);
            }
            else
            {
                // Without a context the handler runs on the pool thread.
                Callback(null);
            }
        }
        #endregion
    }
}

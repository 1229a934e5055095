using LANTANIA.ERL;
using LANTANIA.ERL.Common;

namespace LANTANIA.IBLL
{
    /// <summary>
    /// 网站列表及网站的授权、注册请求。Begin* 在后台线程工作，其事件在调用线程的同步上下文中引发。
    /// </summary>
    public interface IBLLSiteInfo
    {
        SiteInfoList GetSiteInfoList();
        /// <summary>
        /// Top 为 0 时不限行数；Where 为 null 时为所有行；OrderBy 为 null 时按 Id 排序。
        /// </summary>
        SiteInfoList GetSiteInfoList(int Top, int Start, QueryValue Where, Site_SiteInfo.ColumnName? OrderBy, bool? Desc);
        bool Exists(string Authority);
        /// <summary>
        /// 除 Id 之外是否还有此域名的网站
        /// </summary>
        bool ExistsOther(string Authority, int Id);
        /// <summary>
        /// 添加成功后 SiteInfo 得到新的 Id 和它自己的链接表名 DbTableName
        /// </summary>
        OperationResult Add(Site_SiteInfo SiteInfo);
        OperationResult Update(ColValList Values, QueryValue Where);
        /// <summary>
        /// Where 为 null 时删除所有网站，网站的链接表随之删除
        /// </summary>
        OperationResult Delete(QueryValue Where);

        /// <summary>
        /// 同一处理程序多次添加只引发一次
        /// </summary>
        void AddNewSiteAuthorizedHandler(SiteAuthorizedEventHandler Handler);
        void BeginAuthorizeSite(string Authority);
        void AddRegisterRequestSubmitHandler(RegisterRequestSubmitEventHandler Handler);
        void BeginSubmitSiteRegisterInfo(SiteRegisterInfo Info);
    }
}

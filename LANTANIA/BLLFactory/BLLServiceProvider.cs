/*
 * Hands out a new business object on every call, so events registered on one BLLSiteInfo are
 * raised only for Begin calls made on that same object.
 */
using LANTANIA.BLL;
using LANTANIA.IBLL;

namespace LANTANIA.BLLFactory
{
    /// <summary>
    /// 页面取得业务对象的入口
    /// </summary>
    public static class BLLServiceProvider
    {
        public static IBLLOption GetBLLOption()
        {
            return new BLLOption();
        }

        public static IBLLSiteInfo GetBLLSiteInfo()
        {
            return new BLLSiteInfo();
        }
    }
}

// 替身：制作方的注册与授权服务器无法取得，本文件编译进 LANTANIA 代替它回答。
// 它如同一个从未收到付款的服务器：不授权任何网站，不接受任何注册码，注册请求一律答复为未付款。
using LANTANIA.IBLL;

namespace LANTANIA.Stubs
{
    internal static class RegisterServer
    {
        /// <summary>
        /// 网站是否已授权（已付款注册）
        /// </summary>
        public static bool AuthorizeSite(string Authority)
        {
            return false;
        }

        /// <summary>
        /// 提交网站的注册请求，返回服务器的答复
        /// </summary>
        public static string SubmitSiteRegisterInfo(SiteRegisterInfo Info)
        {
            return "未付款";
        }

        /// <summary>
        /// 注册码对此机器码是否有效
        /// </summary>
        public static bool VerifyRegCode(string MachineCode, string RegCode)
        {
            return false;
        }
    }
}

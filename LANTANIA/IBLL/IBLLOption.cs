/*
 * Declares the option operations that pages call, which BLLOption carries out over the single
 * options row.
 */
using LANTANIA.ERL.Common;

namespace LANTANIA.IBLL
{
    /// <summary>
    /// 全局选项：系统密码、本地工作目录、软件注册。
    /// </summary>
    public interface IBLLOption
    {
        /// <summary>
        /// 未设置密码时，空字符串可通过验证
        /// </summary>
        bool VerifyUserPassword(string Password);
        OperationResult UpdateUserPassword(string Password);
        /// <summary>
        /// 首次运行时为空字符串
        /// </summary>
        string GetLocalWorkPath();
        OperationResult UpdateLocalWorkPath(string LocalWorkPath);
        /// <summary>
        /// 由本机信息计算的机器码
        /// </summary>
        string GetMachineCode();
        bool VerifyRegCode(string RegCode);
        /// <summary>
        /// Stores the code as given; checking it is the separate VerifyRegCode call.
        /// </summary>
        OperationResult UpdateRegCode(string RegCode);
    }
}

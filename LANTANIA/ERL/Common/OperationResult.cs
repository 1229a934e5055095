/*
 * Carries a success flag and a message back from the business layer; successful results in this
 * code carry an empty message.
 */
namespace LANTANIA.ERL.Common
{
    /// <summary>
    /// 业务操作的结果：是否成功及失败时的说明。
    /// </summary>
    public class OperationResult
    {
        public bool bStatus;
        public string strMessage;

        public OperationResult(bool bStatus, string strMessage)
        {
            this.bStatus = bStatus;
            this.strMessage = strMessage;
        }
    }
}

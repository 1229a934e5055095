/*
 * Defines the event arguments and request data that BLLSiteInfo passes from its background server
 * calls to page handlers.
 */
using System;

namespace LANTANIA.IBLL
{
    public delegate void SiteAuthorizedEventHandler(object sender, SiteAuthorizedEventArgs e);

    public class SiteAuthorizedEventArgs : EventArgs
    {
        public string Authority { get; private set; }
        /// <summary>
        /// Holds the boolean result of the server's authorization call for Authority.
        /// </summary>
        public bool IsRegistered { get; private set; }

        public SiteAuthorizedEventArgs(string Authority, bool IsRegistered)
        {
            this.Authority = Authority;
            this.IsRegistered = IsRegistered;
        }
    }

    public delegate void RegisterRequestSubmitEventHandler(object sender, RegisterRequestSubmitEventArgs e);

    public class RegisterRequestSubmitEventArgs : EventArgs
    {
        /// <summary>
        /// Copied from the request, so a handler can tell which site a reply belongs to when
        /// several requests are pending.
        /// </summary>
        public string Authority { get; private set; }
        /// <summary>
        /// "成功" 表示注册请求已被接受
        /// </summary>
        public string Status { get; private set; }

        public RegisterRequestSubmitEventArgs(string Authority, string Status)
        {
            this.Authority = Authority;
            this.Status = Status;
        }
    }

    /// <summary>
    /// 网站的注册请求
    /// </summary>
    public class SiteRegisterInfo
    {
        /// <summary>
        /// The whole object is sent to the server, and Authority is echoed back in
        /// RegisterRequestSubmitEventArgs.
        /// </summary>
        public string Authority { get; set; }
        public string UserName { get; set; }
        public decimal Money { get; set; }
        public string PayInfo { get; set; }
        public string Memo { get; set; }
    }
}

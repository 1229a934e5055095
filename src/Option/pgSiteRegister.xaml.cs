/*
 * Collects payment details for registering a site's domain and hands them to the site info
 * service. The constructor fills in the site name and domain from its arguments and registers
 * RegisterRequestSubmited with the service. As a result, btnSubmit_Click only reports that the
 * request was sent, and the handler later writes the outcome to the same status label.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using LANTANIA.IBLL;
using System.Windows.Media;
using WySite;
using LANTANIA.BLLFactory;

namespace DynamicSite2Html.Option
{
    /// <summary>
    /// pgSiteRegister.xaml 的交互逻辑
    /// </summary>
    public partial class pgSiteRegister : Page
    {
        /// <summary>
        /// Created by the field initializer, which runs before the constructor body, so the service
        /// is ready when the handler is registered.
        /// </summary>
        IBLLSiteInfo ibsi = BLLServiceProvider.GetBLLSiteInfo();

        public pgSiteRegister(string SiteName, string SiteAuthority)
        {
            InitializeComponent();
            txtSiteName.Text = SiteName;
            txtSiteAuthority.Text = SiteAuthority;

            ibsi.AddRegisterRequestSubmitHandler(new RegisterRequestSubmitEventHandler(RegisterRequestSubmited));
        }

        public void RegisterRequestSubmited(object sender, RegisterRequestSubmitEventArgs e)
        {
                                        
            // Only a status equal to this exact text counts as success and turns the label green;
            // any other status is shown in red.
            if (e.Status == "成功")
            {
                lblStatus.Foreground = Brushes.Green;
                
            }
            else
            {
                lblStatus.Foreground = Brushes.Red;
            }

            lblStatus.Content = "注册域名：" + e.Authority + e.Status;
                        
        }

        private void btnSubmit_Click(object sender, RoutedEventArgs e)
        {
            if (!SiteConverter.IsOnline())
            {

                lblStatus.Foreground = Brushes.Red;
                lblStatus.Content = "您尚未连接到网络";
                return;

            }

            decimal tempMoney;
            // Text that does not parse as a decimal, or parses to zero (such as "abc" or "0.00"),
            // stops the submit before any request is built.
            if (!decimal.TryParse(txtMoney.Text, out tempMoney) || tempMoney == 0)
            {
                lblStatus.Foreground = Brushes.Red;
                lblStatus.Content = "请输入正确的金额";
                return;
            }

            if (txtPayInfo.Text == String.Empty)
            {
                lblStatus.Foreground = Brushes.Red;
                lblStatus.Content = "请输入付款信息";
                return;
            } 
            
            SiteRegisterInfo siteRegInfo = new SiteRegisterInfo();
            siteRegInfo.Authority = txtSiteAuthority.Text;
            siteRegInfo.UserName = txtUserName.Text;
            siteRegInfo.Money = tempMoney;
            siteRegInfo.PayInfo = txtPayInfo.Text;
            siteRegInfo.Memo = txtMemo.Text;
                      
            ibsi.BeginSubmitSiteRegisterInfo(siteRegInfo);
            // The form is reset after the request starts, with the amount back to "0", which
            // txtMoney_GotFocus selects in full so that typing replaces it.
            txtUserName.Text = string.Empty;
            txtMoney.Text = "0";
            txtPayInfo.Text = string.Empty;
            txtMemo.Text = string.Empty;
            lblStatus.Foreground = Brushes.Green;
            lblStatus.Content = "已提交域名：" + siteRegInfo.Authority + " 的注册请求";
            
        }

        private void txtMoney_GotFocus(object sender, RoutedEventArgs e)
        {

            txtMoney.SelectAll();

        }

        private void btnCopyPayInfo_Click(object sender, RoutedEventArgs e)
        {
            txtPayInfo.Text = txtPayInfoExample.Text;
        }
    }
}

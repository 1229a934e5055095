/*
 * Lets the user change the login password. Both boxes must match before the new password goes to
 * the option service, and the status label shows the outcome in red or green.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LANTANIA.ERL;
using LANTANIA.ERL.Common;

namespace DynamicSite2Html.Option
{
    /// <summary>
    /// Interaction logic for pgSystemPassword.xaml
    /// </summary>
    public partial class pgSystemPassword : Page
    {
        public pgSystemPassword()
        {
            InitializeComponent();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // On a mismatch the method stops here with a red message and the service is not
            // called.
            if (this.pwdFirst.Password != this.pwdConfirm.Password)
            {
                lblStatus.Foreground = Brushes.Red;
                lblStatus.Content = "两次输入密码不一致";
                return;
            }

            OperationResult or = LANTANIA.BLLFactory.BLLServiceProvider.GetBLLOption().UpdateUserPassword(this.pwdFirst.Password);
            if (or.bStatus)
            {
                lblStatus.Foreground = Brushes.Green;
                lblStatus.Content = "更新密码成功";
                // On success both boxes are cleared and focus returns to the first box, ready for
                // another change.
                this.pwdFirst.Password = string.Empty;
                this.pwdConfirm.Password = string.Empty;
                pwdFirst.Focus();
            }
            else
            {
                lblStatus.Foreground = Brushes.Red;
                lblStatus.Content = "更新密码失败";
            }
        }
    }
}

/*
 * Password prompt for the main window. The login button and the Enter key in the password box both
 * run Confirm. Confirm rejects an empty entry, checks the password with the option service, and on
 * success marks the main window as logged on and closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DynamicSite2Html
{
    /// <summary>
    /// Interaction logic for wndLogin.xaml
    /// </summary>
    public partial class wndLogin : Window
    {
        private wndMain parent;
        public wndLogin(wndMain parent)
        {
            InitializeComponent();
            this.parent = parent;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            pwdUser.Focus();
        }
        private void btnLogin_Click(object sender, RoutedEventArgs e)
        {
            Confirm();
        }

        private void pwdUser_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                Confirm();
            }
        }

        private void Confirm()
        {
            // Empty input is rejected before the service is called.
            if (this.pwdUser.Password == string.Empty)
            {
                pwdUser.Focus();
                MessageBox.Show("请输入密码！");
                return;
            }

            if (!LANTANIA.BLLFactory.BLLServiceProvider.GetBLLOption().VerifyUserPassword(this.pwdUser.Password))
            {
                // A wrong password clears the box and refocuses it for another try.
                pwdUser.Password = string.Empty;
                pwdUser.Focus();
                MessageBox.Show("密码不正确！");
                return;
            }
            // The flag is set on the main window before this window closes, so it is already in
            // place when the window goes away.
            parent.IsLogon = true;
            this.Close();
        }
    }
}

/*
 * Shows the software registration state and lets the user enter a registration code. On load it
 * asks the main window whether registration is done. If it is, the page hides the code fields and
 * the button; otherwise it shows the machine code from the option service.
 */
using System.Windows;
using System.Windows.Controls;
using LANTANIA.BLLFactory;
using System.Windows.Media;
using LANTANIA.ERL.Common;

namespace DynamicSite2Html.Register
{
    /// <summary>
    /// pgRegister.xaml 的交互逻辑
    /// </summary>
    public partial class pgRegister : Page
    {
        private wndMain parent;        

        public pgRegister(wndMain parent)
        {
            InitializeComponent();
            this.parent = parent;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            if (parent.IsRegistered)
            {
                lblMachineCode.Visibility = Visibility.Hidden;
                txtMachineCode.Visibility = Visibility.Hidden;
                lblRegisterCode.Visibility = Visibility.Hidden;
                txtRegisterCode.Visibility = Visibility.Hidden;
                btnRegister.Visibility = Visibility.Hidden;

                lblRegisterOperationStatus.Foreground = Brushes.Green;
                lblRegisterOperationStatus.Content = "已注册";
            }
            else
            {
                // The machine code is fetched only when the registration fields stay visible.
                txtMachineCode.Text = BLLServiceProvider.GetBLLOption().GetMachineCode();
            }

        }

        #region 事件处理

        private void btnRegister_Click(object sender, RoutedEventArgs e)
        {
            if (txtRegisterCode.Text == string.Empty)
            {
                MessageBox.Show("请输入注册码！");
                txtRegisterCode.Focus();
                return;
            }

            // The code is checked before anything is saved, so a code that fails verification is
            // never written.
            if (!BLLServiceProvider.GetBLLOption().VerifyRegCode(txtRegisterCode.Text))
            {
                MessageBox.Show("注册码不正确！");
                return;
            }

            //写入数据库数据
            OperationResult op = BLLServiceProvider.GetBLLOption().UpdateRegCode(txtRegisterCode.Text);
            // The save can still fail after a code has passed verification, and in that case the
            // service's own message is shown.
            if (op.bStatus)
            {
                lblRegisterOperationStatus.Foreground = Brushes.Green;
                lblRegisterOperationStatus.Content = "注册成功！";
            }
            else
            {
                lblRegisterOperationStatus.Foreground = Brushes.Red;
                lblRegisterOperationStatus.Content = op.strMessage;
            }
        }

        #endregion
    }
}

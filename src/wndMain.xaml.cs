/*
 * Main window of the converter: it hosts each feature page in a tab, allows a single running
 * instance, puts access behind a login and hides to the tray when minimized. Window_Initialized
 * runs first and checks for another instance with a process scan and a named semaphore.
 * Window_Loaded then builds the tabs, sets a work folder if none is stored, and shows the login
 * dialog if an empty password does not verify. Minimizing may drop the logon, so restoring through
 * ShowMainWindow can require a new login. Closing is refused while the converter page is busy and
 * otherwise closes the semaphore handle.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using WyWpfCtrlLib;
using System.Windows.Navigation;
using LANTANIA.BLLFactory;
using System.Windows.Forms;
using System.Threading;

namespace DynamicSite2Html
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class wndMain : Window
    {
        #region 静态公共变量
        public static readonly String AppTitle = "静态网页转换器";
        #endregion

        #region 全局变量
        /// <summary>
        /// Tray icon, hidden until the window is minimized; the constructor attaches its
        /// double-click and mouse-down handlers.
        /// </summary>
        private NotifyIcon notifier = new NotifyIcon();
        /// <summary>
        /// System-wide name that Window_Initialized opens or creates and Window_Closing reopens, so
        /// both must use the same value.
        /// </summary>
        private readonly String SEMAPHORE_NAME = "静态网页转换器信号灯";
        #endregion

        #region 公共变量
        public Option.pgOption OptionPage;
        public Convert.pgFrameConverter FrameConverterPage;
        #endregion

        /// <summary>
        /// Handle to the named semaphore, held for the life of the window so the semaphore exists
        /// while this process runs.
        /// </summary>
        private Semaphore sem;  //信号灯

        /// <summary>
        /// Set on Load when no login is needed, cleared on minimize when an empty password fails,
        /// and read after each login dialog to decide whether to go on.
        /// </summary>
        public bool IsLogon; //用户是否已登录
        
        private bool _IsRegistered = false;
        public bool IsRegistered
        {
            get
            {
                return _IsRegistered;
            }
        }

        public wndMain()
        {
            InitializeComponent();

            this.notifier.Text = AppTitle;          
            this.notifier.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(notifier_MouseDoubleClick);
            this.notifier.MouseDown += new System.Windows.Forms.MouseEventHandler(notifier_MouseDown);
            this.notifier.Icon = Properties.Resources.MainNotifier;
            this.notifier.Visible = false;
        }

        //加载主界面后检查登录
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // InitTabs must run first because it creates FrameConverterPage, which the next call
            // and tabConvert_Loaded use.
            this.InitTabs();
            this.InitWorkDirectory();
            this.FrameConverterPage.InitAuthorityList();
            this.Title = AppTitle;

            // IsLogon is read after the modal login dialog returns; if it is still false, the
            // window closes without ever being shown.
            if (!BLLServiceProvider.GetBLLOption().VerifyUserPassword(string.Empty))
            {
                this.Hide();
                wndLogin myDialog = new wndLogin(this);
                myDialog.ShowDialog();
                if (!this.IsLogon)
                {
                    this.Close();
                    return;
                }
                this.Show();
            }
            else
            {
                this.IsLogon = true;
            }
        }

        /// <summary>
        /// Each tab gets its own Frame with navigation UI hidden, holding one page; only the option
        /// and converter pages are kept in fields, and those two and the register page are given
        /// this window.
        /// </summary>
        private void InitTabs()
        {
            #region 首页
            Frame frameHomePage = new Frame();
            frameHomePage.NavigationUIVisibility = NavigationUIVisibility.Hidden;
            frameHomePage.Content = new HomePage.pgHomePage();
            this.tabHomePage.Content = frameHomePage;
            #endregion

            #region 参数设置
            OptionPage = new Option.pgOption(this);
            Frame frameOption = new Frame();
            frameOption.NavigationUIVisibility = NavigationUIVisibility.Hidden;
            frameOption.Content = OptionPage;
            this.tabOption.Content = frameOption;
            #endregion

            #region 已添加网站
            Frame frameSite = new Frame();
            frameSite.NavigationUIVisibility = NavigationUIVisibility.Hidden;
            frameSite.Content = new pgSite();
            this.tabSite.Content = frameSite;
            #endregion

            #region 静态转换
            FrameConverterPage = new Convert.pgFrameConverter(this);
            Frame frameConverter = new Frame();
            frameConverter.NavigationUIVisibility = NavigationUIVisibility.Hidden;
            frameConverter.Content = FrameConverterPage;
            this.tabConvert.Content = frameConverter;
            #endregion

            #region 管理员工具
            Frame frameWebMasterTool = new Frame();
            frameWebMasterTool.NavigationUIVisibility = NavigationUIVisibility.Hidden;
            frameWebMasterTool.Content = new WebMasterTool.pgWebMasterTool();
            this.tabWebMasterTool.Content = frameWebMasterTool;
            #endregion

            #region 注册
            Frame frameRegister = new Frame();
            frameRegister.NavigationUIVisibility = NavigationUIVisibility.Hidden;
            frameRegister.Content = new Register.pgRegister(this);
            this.tabRegister.Content = frameRegister;
            #endregion

            #region 帮助
            Frame frameHelp = new Frame();
            frameHelp.NavigationUIVisibility = NavigationUIVisibility.Hidden;
            frameHelp.Content = new Help.pgHelp();
            this.tabHelp.Content = frameHelp;
            #endregion

            #region 关于
            Frame frameAbout = new Frame();
            frameAbout.NavigationUIVisibility = NavigationUIVisibility.Hidden;
            frameAbout.Content = new About.pgAbout();
            this.tabAbout.Content = frameAbout;
            #endregion

        }

        #region 初始化工作文件夹
        private void InitWorkDirectory()
        {
            LANTANIA.IBLL.IBLLOption bllOption = BLLServiceProvider.GetBLLOption();
            // Only an empty stored path is replaced with the process's current directory, so a
            // path set earlier is kept.
            if (bllOption.GetLocalWorkPath() == string.Empty)
            {
                bllOption.UpdateLocalWorkPath(Environment.CurrentDirectory);
            }

        }
        #endregion

        #region 主窗口MDI模式
        /// <summary>
        /// 最小化和加载MDI窗口标识
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_StateChanged(object sender, EventArgs e)
        {
            Window wnd = sender as Window;
            // On minimize, IsLogon is cleared when an empty password fails verification, so
            // reopening from the tray goes through login; the window leaves the taskbar and only
            // the tray icon remains.
            if (wnd.WindowState == WindowState.Minimized)
            {
                if (!BLLServiceProvider.GetBLLOption().VerifyUserPassword(string.Empty))
                {
                    this.IsLogon = false;
                }
                wnd.ShowInTaskbar = false;
                wnd.Hide();
                this.notifier.Visible = true;
            }
        }

        /// <summary>
        /// 退出程序
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Exit is refused while a conversion runs, including exit from the tray menu. A window
            // closed before it loaded (a second start) has no converter page and nothing running.
            if (this.FrameConverterPage != null && this.FrameConverterPage.IsBusy())
            {
                System.Windows.MessageBox.Show("还有未完成的任务，请在转换页面取消后再退出", "提示信息", MessageBoxButton.OK, MessageBoxImage.Information);
                e.Cancel = true;
                return;
            }

            //恢复系统信号灯
            try
            {
                // Closing the handle kept since Window_Initialized drops this process's reference.
                // Once no process holds the named semaphore it is gone, and the next start passes
                // the check in Window_Initialized.
                this.sem = this.sem ?? Semaphore.OpenExisting(SEMAPHORE_NAME);
            }
            catch (WaitHandleCannotBeOpenedException)
            {
            }
            if (this.sem != null)
            {
                sem.Close();
            }
            // Hiding the tray icon keeps it from lingering in the notification area after the
            // window closes.
            this.notifier.Visible = false;
        }
        #endregion

        #region 右键菜单
        private void notifier_MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            ShowMainWindow();
        }
        private void notifier_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                // Only the right button opens the menu, found by the resource key
                // NotifierContextMenu; a double-click is handled by notifier_MouseDoubleClick
                // instead.
                System.Windows.Controls.ContextMenu menu = (System.Windows.Controls.ContextMenu)this.FindResource("NotifierContextMenu");
                menu.IsOpen = true;
            }
        }
        private void ShowMainWindow()
        {
            // If logon was dropped on minimize, the login dialog must succeed; otherwise the
            // window stays hidden with only the tray icon.
            if (!this.IsLogon)
            {
                wndLogin myDialog = new wndLogin(this);
                myDialog.ShowDialog();
                if (!this.IsLogon)
                {
                    return;
                }
            }

            // The window is shown before its state returns to Normal, which undoes both the hide
            // and the minimize from Window_StateChanged.
            this.ShowInTaskbar = true;
            this.notifier.Visible = false;
            this.Show();
            this.WindowState = WindowState.Normal;
        }
        private void Menu_Open(object sender, RoutedEventArgs e)
        {
            ShowMainWindow();
        }
        private void Menu_Close(object sender, RoutedEventArgs e)
        {
            // Close runs Window_Closing, which also closes the semaphore handle.
            this.Close();
        }
        #endregion

        private void tabConvert_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs each time the convert tab loads and relies on FrameConverterPage having been
            // created by InitTabs.
            FrameConverterPage.InitSiteList();
        }

        //两种方式混用，在程序的开启或结束时释放信号灯
        private void Window_Initialized(object sender, EventArgs e)
        {
            //检查进程是否存在（当前进程除外）
            Process[] proAll = Process.GetProcesses();
            Process procurrent = Process.GetCurrentProcess();
            bool bFind = false;
            foreach (Process item in proAll)
            {
                // Another process counts only when it has the same process name and a different
                // Id.
                if (item.ProcessName == procurrent.ProcessName && item.Id != procurrent.Id)
                {
                    bFind = true;
                    break;
                }
            }

            //检查信号灯是否已释放
            try
            {
                // A missing semaphore throws WaitHandleCannotBeOpenedException, which is swallowed
                // and leaves sem null.
                this.sem = Semaphore.OpenExisting(SEMAPHORE_NAME);
            }
            catch (WaitHandleCannotBeOpenedException)
            {
            }

            //[信号灯存在,进程存在]，关闭;[无信号灯]，初始化
            if (this.sem != null)
            {
                // A semaphore that exists while no other process of this name runs is a leftover;
                // its opened handle is kept and start-up goes on. Only a semaphore together with
                // another running instance closes this window.
                if (bFind)
                {
                    this.Close();
                }
            }
            else
            {
                // Initial and maximum count are both 1; the handle is kept in sem until
                // Window_Closing closes it.
                this.sem = new Semaphore(1, 1, SEMAPHORE_NAME);
                return;
            }
        }

    }
}

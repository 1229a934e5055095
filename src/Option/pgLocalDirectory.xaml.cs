using System;
using System.Windows;
using System.Windows.Controls;
using LANTANIA.ERL.Common;
using System.Windows.Media;
using LANTANIA.BLLFactory;
using System.IO;
using System.Windows.Forms;
using System.Reflection;
using LANTANIA.ERL;

namespace DynamicSite2Html.Option
{
    /// <summary>
    /// pgLocalDirectory.xaml 的交互逻辑
    /// </summary>
    public partial class pgLocalDirectory : Page
    {
        public pgLocalDirectory()
        {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // TextBox.MaxLength limits typing only, not text set from code such as the browse
            // result, so btnOK_Click checks the length again.
            txtChangeLocalDirectory.MaxLength = this.GetLocalPathMaxLength();
            txtShowLocalDirectory.Text = BLLServiceProvider.GetBLLOption().GetLocalWorkPath();
        }

        private void btnBrowseLocalDirectory_Click(object sender, RoutedEventArgs e)
        {
            FolderBrowserDialog fbd = new FolderBrowserDialog();

            fbd.ShowNewFolderButton = true;
            fbd.SelectedPath = txtShowLocalDirectory.Text;
            // The dialog result is ignored. After Cancel, SelectedPath keeps the start path, so
            // the change box receives the current work path.
            fbd.ShowDialog();
            string strLocalPath = fbd.SelectedPath;
            txtChangeLocalDirectory.Text = strLocalPath;
        }

        #region 私有方法

        /// <summary>
        /// The limit comes from the ColumnAttribute on Global_Option's LocalWorkPath property. The
        /// result is 150 when no such attribute is found. The type match is exact, so subclasses of
        /// ColumnAttribute are not read.
        /// </summary>
        private int GetLocalPathMaxLength()
        {
            int MaxLocalWorkPathLength = 150;

            //从反射获取从数据库中返回的最大字符数
            PropertyInfo[] pis = typeof(LANTANIA.ERL.Global_Option).GetProperties(
                BaseTable.ENTITY_COLUMN_BINDFLAG);

            foreach (PropertyInfo pi in pis)
            {
                if (pi.Name == Global_Option.ColumnName.LocalWorkPath.ToString())
                {
                    object[] objs = pi.GetCustomAttributes(false);
                    foreach (object obj in objs)
                    {
                        if (obj.GetType() == typeof(ColumnAttribute))
                        {

                            MaxLocalWorkPathLength = (obj as ColumnAttribute).
                                MaxLength;

                        }
                    }
                }
            }

       
            return MaxLocalWorkPathLength;
        }
        #endregion

        #region 事件处理

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (txtChangeLocalDirectory.Text == string.Empty)
            {
                lblOperationStatus.Foreground = Brushes.Red;
                lblOperationStatus.Content = "请选择一个本地工作目录！";
                return;
            }

            int MaxLocalWorkPathLength = GetLocalPathMaxLength();

            try
            {
                // Invalid path characters make this throw, and the catch below reports it with the
                // exception's message.
                DirectoryInfo di = new DirectoryInfo(txtChangeLocalDirectory.Text);

                // The check uses FullName, the absolute path that gets stored. A short relative
                // entry can exceed the limit once it is expanded against the current directory.
                // It comes before the folder is made, so a refused path leaves no folder behind.
                if (di.FullName.Length > MaxLocalWorkPathLength)
                {
                    lblOperationStatus.Foreground = Brushes.Red;
                    lblOperationStatus.Content = "目录名的长度大于" + MaxLocalWorkPathLength.ToString() + "个字符";
                    return;
                }

                if (!di.Exists)
                {
                    di.Create();
                }

                //写入数据库数据
                OperationResult or = BLLServiceProvider.GetBLLOption().UpdateLocalWorkPath(di.FullName);
                if (or.bStatus)
                {
                    txtShowLocalDirectory.Text = di.FullName;
                    lblOperationStatus.Foreground = Brushes.Green;
                    lblOperationStatus.Content = "更改本地工作目录成功！";
                }
                else
                {
                    lblOperationStatus.Foreground = Brushes.Red;
                    lblOperationStatus.Content = "更改本地工作目录失败！";
                }
            }
            catch (Exception ex)
            {
                // Any exception from creating the directory or saving the path ends here, and its
                // own message tells the cause (an invalid name, a denied folder, a failed save).
                lblOperationStatus.Foreground = Brushes.Red;
                lblOperationStatus.Content = "更改本地工作目录失败：" + ex.Message;
            }
            
                      
                        
        }



        private void btnOpenLocalDirectory_Click(object sender, RoutedEventArgs e)
        {
            BrowseFolder b = new BrowseFolder();
            b.Show();
        }
        #endregion
    }
}

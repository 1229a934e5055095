using System.Diagnostics;
using LANTANIA.BLLFactory;

namespace DynamicSite2Html.Option
{
    /// <summary>
    /// 在系统的文件浏览器中打开本地工作目录。
    /// </summary>
    public class BrowseFolder
    {
        public void Show()
        {
            Process.Start("explorer.exe", "\"" + BLLServiceProvider.GetBLLOption().GetLocalWorkPath() + "\"");
        }
    }
}

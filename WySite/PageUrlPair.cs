namespace WySite
{
    /// <summary>
    /// 链接表中的一个页面：动态地址及其静态地址。
    /// </summary>
    public class PageUrlPair
    {
        public int Id;
        /// <summary>
        /// 动态地址（绝对地址，不含 #）
        /// </summary>
        public string DynamicUrl;
        /// <summary>
        /// 静态地址（绝对地址），不是网页时为空
        /// </summary>
        public string StaticUrl;
        public bool IsHomePage;
        /// <summary>
        /// 下载到本地动态目录的文件
        /// </summary>
        public string LocalFile;
        /// <summary>
        /// 生成的静态文件，尚未生成时为空
        /// </summary>
        public string HtmlFile;
    }
}

using System;

namespace WySite
{
    public delegate void ClearDatabaseStartEventHandler(object sender, EventArgs e);
    public delegate void ClearDatabaseCompletedEventHandler(object sender, EventArgs e);
    public delegate void ClearLocalDynamicStartEventHandler(object sender, EventArgs e);
    public delegate void ClearLocalDynamicCompletedEventHandler(object sender, EventArgs e);
    public delegate void ClearLocalHtmlStartEventHandler(object sender, EventArgs e);
    public delegate void ClearLocalHtmlCompletedEventHandler(object sender, EventArgs e);
    public delegate void PageStartEventHandler(object sender, PageStartEventArgs e);
    public delegate void PageCompleteEventHandler(object sender, PageCompleteEventArgs e);
    public delegate void AllPageCompleteEventHandler(object sender, AllPageCompleteEventArgs e);
    public delegate void ProcessCompleteEventHandler(object sender, ProcessCompleteEventArgs e);
    public delegate void GenStaticPageStartEventHandler(object sender, GenStaticPageStartEventArgs e);
    public delegate void GenOneStaticPageEventHandler(object sender, GenOneStaticPageEventArgs e);
    public delegate void GenStaticPageCompleteEventHandler(object sender, GenStaticPageCompleteEventArgs e);
    public delegate void UpdateHomePageEventHandler(object sender, UpdateHomePageEventArgs e);

    /// <summary>
    /// 开始下载一个链接，计数见 SiteConverter.StartedPages
    /// </summary>
    public class PageStartEventArgs : EventArgs
    {
    }

    /// <summary>
    /// 一个链接下载完成，计数见 SiteConverter 的各计数
    /// </summary>
    public class PageCompleteEventArgs : EventArgs
    {
    }

    public class AllPageCompleteEventArgs : EventArgs
    {
    }

    public class ProcessCompleteEventArgs : EventArgs
    {
        /// <summary>
        /// 首页
        /// </summary>
        public PageUrlPair RootPage;
        public bool Canceled;
        /// <summary>
        /// 网页总数，即要上传的静态页面数
        /// </summary>
        public int PageCount;
    }

    public class GenStaticPageStartEventArgs : EventArgs
    {
        public int PageCount;
    }

    public class GenOneStaticPageEventArgs : EventArgs
    {
        public PageUrlPair page;
        public int CompletedPageCount;
    }

    public class GenStaticPageCompleteEventArgs : EventArgs
    {
        public bool Canceled;
    }

    public class UpdateHomePageEventArgs : EventArgs
    {
        /// <summary>
        /// 静态首页的绝对地址
        /// </summary>
        public string HomePage;
    }
}

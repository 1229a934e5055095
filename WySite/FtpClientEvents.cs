using System;

namespace WySite
{
    public delegate void OneFileUploadCompleteEventHandler(object sender, FileUploadCompleteEventArgs e);
    public delegate void AllFileUploadCompleteEventHandler(object sender, AllFileUploadCompleteEventArgs e);
    public delegate void DeleteOneRemoteFileEventHandler(object sender, DeleteOneRemoteFileEventArgs e);
    public delegate void InitRemoteHtmlPathCompleteEventHandler(object sender, InitRemoteHtmlPathCompleteEventArgs e);

    public class FileUploadCompleteEventArgs : EventArgs
    {
        public int SuccessCount;
        public int FailedCount;
    }

    public class AllFileUploadCompleteEventArgs : EventArgs
    {
        public int SuccessedCount;
        public int FailedCount;
        public bool Canceled;
    }

    public class DeleteOneRemoteFileEventArgs : EventArgs
    {
        public int DeletedFilesCount;
    }

    public class InitRemoteHtmlPathCompleteEventArgs : EventArgs
    {
        public string RemoteHtmlPath;
    }
}

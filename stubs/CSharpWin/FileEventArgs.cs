// Stand-in written for this project: replaces the CSharpWin UDP file-transfer library.
using System;
using System.Net;

namespace CSharpWin
{
    public delegate void FileSendEventHandler(object sender, FileSendEventArgs e);
    public delegate void FileSendBufferEventHandler(object sender, FileSendBufferEventArgs e);
    public delegate void RequestSendFileEventHandler(object sender, RequestSendFileEventArgs e);
    public delegate void FileReceiveEventHandler(object sender, FileReceiveEventArgs e);
    public delegate void FileReceiveBufferEventHandler(object sender, FileReceiveBufferEventArgs e);

    /// <summary>发送文件事件参数</summary>
    public class FileSendEventArgs : EventArgs
    {
        public FileSendEventArgs(SendFileManager sendFileManager)
        {
            SendFileManager = sendFileManager;
        }

        public SendFileManager SendFileManager { get; private set; }
    }

    /// <summary>发送进度事件参数</summary>
    public class FileSendBufferEventArgs : FileSendEventArgs
    {
        public FileSendBufferEventArgs(SendFileManager sendFileManager, int size)
            : base(sendFileManager)
        {
            Size = size;
        }

        /// <summary>本次发送的字节数</summary>
        public int Size { get; private set; }
    }

    /// <summary>文件发送请求事件参数</summary>
    public class RequestSendFileEventArgs : EventArgs
    {
        public RequestSendFileEventArgs(TraFransfersFileStart traFransfersFileStart, IPEndPoint remoteIP)
        {
            TraFransfersFileStart = traFransfersFileStart;
            RemoteIP = remoteIP;
        }

        public TraFransfersFileStart TraFransfersFileStart { get; private set; }

        /// <summary>发送方IP、端口</summary>
        public IPEndPoint RemoteIP { get; private set; }

        /// <summary>保存目录</summary>
        public string Path { get; set; }

        /// <summary>是否拒绝接收</summary>
        public bool Cancel { get; set; }
    }

    /// <summary>接收文件事件参数</summary>
    public class FileReceiveEventArgs : EventArgs
    {
        public FileReceiveEventArgs(ReceiveFileManager receiveFileManager, object tag)
        {
            ReceiveFileManager = receiveFileManager;
            Tag = tag;
        }

        /// <summary>接收文件，尚未接受时为null</summary>
        public ReceiveFileManager ReceiveFileManager { get; private set; }

        /// <summary>文件MD5值</summary>
        public object Tag { get; private set; }
    }

    /// <summary>接收进度事件参数</summary>
    public class FileReceiveBufferEventArgs : EventArgs
    {
        public FileReceiveBufferEventArgs(ReceiveFileManager receiveFileManager, int size)
        {
            ReceiveFileManager = receiveFileManager;
            Size = size;
        }

        public ReceiveFileManager ReceiveFileManager { get; private set; }

        /// <summary>本次接收的字节数</summary>
        public int Size { get; private set; }
    }
}

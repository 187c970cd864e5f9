/*
 * Describes one file transfer. App.Receive rebuilds it from a request's Message through
 * P2PHelper.RetrieveObject, which relies on BinaryFormatter and needs the Serializable attribute.
 */
using System;
using System.Net;

namespace Solredex.CC.ChatModel
{
    /// <summary>
    /// 文件传输信息
    /// </summary>
    [Serializable]
    public class FileTransferModel
    {
        public string ID { get; set; }
        public string FileName { get; set; }
        public string FileSuffix { get; set; }
        public string FilePath { get; set; }
        public long FileLength { get; set; }
        public string FileLengthString { get; set; }
        /// <summary>
        /// 总分包数
        /// </summary>
        public long FileSumLengh { get; set; }
        /// <summary>
        /// 是否发送方
        /// </summary>
        public bool Identity { get; set; }
        /// <summary>
        /// 对端传输地址、端口
        /// </summary>
        public IPEndPoint RemotePoint { get; set; }
    }
}

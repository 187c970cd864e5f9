/*
 * TransferModel is one serializable file chunk, identified by Id and chunk number. TransferInfo
 * wraps a chunk with the time it was last sent and how many times it was sent, for chunks waiting
 * to be sent or confirmed.
 */
using System;

namespace Solredex.CC.ChatModel
{
    /// <summary>
    /// 文件分包
    /// </summary>
    [Serializable]
    public class TransferModel
    {
        public string Id { get; set; }
        /// <summary>
        /// 分包序号
        /// </summary>
        public long FileNumber { get; set; }
        public byte[] FileByte { get; set; }
    }

    /// <summary>
    /// 待发送、待确认的分包
    /// </summary>
    public class TransferInfo
    {
        public TransferModel Transfer { get; set; }
        public DateTime SendDateTime { get; set; }
        public int SendCount { get; set; }
    }
}

using System;

namespace Solredex.CC.ChatModel
{
    /// <summary>
    /// 聊天记录
    /// </summary>
    public class ChatMessageModel
    {
        /// <summary>
        /// 好友账号
        /// </summary>
        public string Account { get; set; }
        public DateTime SendTime { get; set; }
        /// <summary>
        /// 整个序列化的 IMRequest
        /// </summary>
        public byte[] Message { get; set; }
        /// <summary>
        /// 该账号的消息总数
        /// </summary>
        public int SunCount { get; set; }
    }
}

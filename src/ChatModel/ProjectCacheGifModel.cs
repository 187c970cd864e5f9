namespace Solredex.CC.ChatModel
{
    /// <summary>
    /// 缓存的表情
    /// </summary>
    public class ProjectCacheGifModel
    {
        /// <summary>
        /// 表情名，消息中写作 &lt;pic|Key/&gt;
        /// </summary>
        public string Key { get; set; }
        /// <summary>
        /// GIF 图片
        /// </summary>
        public byte[] Binarys { get; set; }
    }
}

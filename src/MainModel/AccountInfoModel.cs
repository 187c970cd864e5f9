using System.Net;

namespace Solredex.CC.MainModel
{
    /// <summary>
    /// 账号信息
    /// </summary>
    public class AccountInfoModel
    {
        /// <summary>
        /// 用户标识
        /// </summary>
        public string UserIdentity { get; set; }
        /// <summary>
        /// 姓名
        /// </summary>
        public string RealName { get; set; }
        /// <summary>
        /// 对方消息服务的地址、端口
        /// </summary>
        public IPEndPoint IpAddress { get; set; }
        /// <summary>
        /// 在线状态，见 Protocols.ActiveStates
        /// </summary>
        public int ActiveState { get; set; }
        /// <summary>
        /// 已打开的聊天窗口，未打开为 null
        /// </summary>
        public object ChatWindow { get; set; }
    }
}

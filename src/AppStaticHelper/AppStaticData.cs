/*
 * Holds process-wide state shared by startup, the receive path and the chat windows: the current
 * user, friend groups, cached emoticons and the UDP service. AddSendList hands a prepared buffer
 * straight to NetWorkServer, so the service must be set before any send. The emoticon window is
 * created once on first access and is re-pointed at the active chat window's edit box every time
 * it is requested.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;
using Software.Net.Sockets;
using Solredex.CC.ChatModel;
using Solredex.CC.ChatWindow;
using Solredex.CC.MainModel;

namespace Solredex.CC.AppStaticHelper
{
    /// <summary>
    /// 全局数据
    /// </summary>
    public static class AppStaticData
    {
        /// <summary>
        /// Starts at 0, so the first Sequence read returns 1.
        /// </summary>
        private static int sequence;
        /// <summary>
        /// 表情窗口；字段不用 WPF 类型，Mono 下也能加载本类
        /// </summary>
        private static object chatExpression;

        /// <summary>
        /// 消息序号，每次读取取新值
        /// </summary>
        public static uint Sequence
        {
            // Interlocked gives concurrent readers distinct values. After int.MaxValue the counter
            // wraps negative and the unchecked cast continues at 2147483648, so values repeat only
            // after 2^32 reads.
            get { return (uint)Interlocked.Increment(ref sequence); }
        }

        /// <summary>
        /// 当前用户
        /// </summary>
        public static AccountInfoModel CurrentUserInfo { get; set; }

        /// <summary>
        /// 消息服务
        /// </summary>
        public static UdpService NetWorkServer { get; set; }

        /// <summary>
        /// 好友分组
        /// </summary>
        public static List<CarteGroup> GroupFriendList { get; set; } = new List<CarteGroup>();

        /// <summary>
        /// 缓存的表情
        /// </summary>
        public static List<ProjectCacheGifModel> ProjectCacheGifList { get; set; } = new List<ProjectCacheGifModel>();

        /// <summary>
        /// 表情窗口，选中的表情插入当前聊天窗口的编辑框
        /// </summary>
        public static Window m_ChatExpression
        {
            get
            {
                ChatExpressionWindow window = chatExpression as ChatExpressionWindow;
                if (window == null)
                {
                    chatExpression = window = new ChatExpressionWindow();
                }
                // Only a chat window that is active at the moment of the call becomes the target;
                // if none is active, the previous EditBox is kept.
                ChatToolWindow chat = Application.Current.Windows.OfType<ChatToolWindow>().FirstOrDefault(w => w.IsActive);
                if (chat != null)
                {
                    window.EditBox = chat.rtf_EditText;
                }
                return window;
            }
        }

        /// <summary>
        /// 通过消息服务发送
        /// </summary>
        public static void AddSendList(SendInfoModel model)
        {
            NetWorkServer.Send(model.Sendbuffer, model.SendIp);
        }

        /// <summary>
        /// 服务本地端点的 SocketAddress 字节
        /// </summary>
        public static byte[] GetIPEndPointListen(UdpService udpService)
        {
            // Copies the serialized socket address byte by byte, including address family and
            // port. Its length follows the address family, for example 16 bytes for IPv4.
            SocketAddress address = udpService.LocalEndPoint.Serialize();
            byte[] bytes = new byte[address.Size];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = address[i];
            }
            return bytes;
        }
    }
}

/*
 * A datagram ready to send; AppStaticData.AddSendList reads only Sendbuffer and SendIp.
 */
using System.Net;

namespace Solredex.CC.ChatModel
{
    /// <summary>
    /// 待发送的消息包
    /// </summary>
    public class SendInfoModel
    {
        public uint ID { get; set; }
        public byte[] Sendbuffer { get; set; }
        public int Size { get; set; }
        public IPEndPoint SendIp { get; set; }
    }
}

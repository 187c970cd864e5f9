using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Software.Net.Sockets;
using Solredex.CC.AppStaticHelper;
using Solredex.CC.ChatModel;
using Solredex.CC.ChatService;
using Solredex.CC.MainModel;
using Solredex.CC.Protocol;
using Xunit;
using Version = Solredex.CC.Protocols.Version;

namespace Solredex.CC.ChatWindow.Tests
{
    public class ShakeAndHistoryTests
    {
        [Fact]
        public void WindowShakeArrivesAtTheFriend()
        {
            UdpService friendServer = new UdpService(IPAddress.Loopback, 0);
            byte[] received = null;
            ManualResetEvent arrived = new ManualResetEvent(false);
            friendServer.ReceiveEventHendler += (message, from) => { received = message; arrived.Set(); };
            friendServer.Start();
            UdpService ownServer = new UdpService(IPAddress.Loopback, 0);
            ownServer.Start();
            AppStaticData.CurrentUserInfo = new AccountInfoModel { UserIdentity = "alice", RealName = "Alice" };
            AccountInfoModel friend = new AccountInfoModel { UserIdentity = "bob", IpAddress = friendServer.LocalEndPoint };

            SendTransfer.SendiMRequestInfo(56, friend, "Alice给您发送了抖动窗口", ownServer);

            Assert.True(arrived.WaitOne(5000));
            Head head = new Head();
            head.Deserialize(received, 0);
            Assert.Equal(Commands.MessageRequest, head.Command);
            IMRequest request = new IMRequest();
            request.Deserialize(new MemoryStream(received), 0);
            Assert.Equal(56, request.FragmentID);
            Assert.Equal("alice", request.SendUserIdentity);
            Assert.Equal("Alice给您发送了抖动窗口", request.Encode.GetString(request.Message));
        }

        [Fact]
        public void HistoryPagesOneAccountNewestFirst()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
            ChatMessagesDAL dal = new ChatMessagesDAL(file);
            DateTime start = new DateTime(2026, 1, 1, 8, 0, 0);
            for (int i = 0; i < 7; i++)
            {
                dal.Add(new ChatMessageModel { Account = "bob", SendTime = start.AddMinutes(i), Message = new[] { (byte)i } });
            }
            for (int i = 0; i < 3; i++)
            {
                dal.Add(new ChatMessageModel { Account = "carol", SendTime = start.AddMinutes(30 + i), Message = new byte[] { 100 } });
            }

            List<ChatMessageModel> first = dal.GetMesCountPage(0, 3, "bob");
            List<ChatMessageModel> last = dal.GetMesCountPage(2, 3, "bob");

            Assert.Equal(new byte[] { 6, 5, 4 }, first.Select(m => m.Message[0]).ToArray());
            Assert.All(first, m => Assert.Equal(7, m.SunCount));
            Assert.Equal(start.AddMinutes(6), first[0].SendTime);
            Assert.Equal(new byte[] { 0 }, last.Select(m => m.Message[0]).ToArray());
            Assert.All(first.Concat(last), m => Assert.Equal("bob", m.Account));
            Assert.Equal(3, new ChatMessagesDAL(file).GetMesCountPage(0, 30, "carol").Count);
        }
    }
}

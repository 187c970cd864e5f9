using System.Net;
using System.Threading;
using Software.Net.Sockets;
using Solredex.CC.AppStaticHelper;
using Solredex.CC.ChatModel;
using Solredex.CC.MainModel;
using Xunit;

namespace Solredex.CC.ChatWindow.Tests
{
    public class FileServiceTests
    {
        [Fact]
        public void ServicesReleaseTheirListsWhenASendFails()
        {
            AppStaticData.CurrentUserInfo = new AccountInfoModel { UserIdentity = "alice" };
            UdpService transferUdp = new UdpService(IPAddress.Loopback, 0);
            transferUdp.Start();
            // the peer's end point is not known yet, so every send throws
            FileTransferModel model = new FileTransferModel { ID = "md5", FileSumLengh = 3 };
            SendService sendService = new SendService(model, transferUdp);
            sendService.TransList.Add(new TransferModel { Id = "md5", FileNumber = 0, FileByte = new byte[] { 1 } });
            ResService resService = new ResService(model, transferUdp);
            resService.InitRequestResList("md5", 3);

            sendService.Start();
            resService.Start();
            Thread.Sleep(300);

            Assert.True(Monitor.TryEnter(sendService.SendList, 2000));
            Monitor.Exit(sendService.SendList);
            Assert.True(Monitor.TryEnter(resService.RequesSendList, 2000));
            Monitor.Exit(resService.RequesSendList);
            sendService.Stop();
            resService.Stop();
        }
    }
}

using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using Solredex.CC.ChatModel;
using Solredex.CC.DigitalHelper;
using Solredex.CC.Protocol;
using Xunit;
using Version = Solredex.CC.Protocols.Version;

namespace Solredex.CC.ChatWindow.Tests
{
    public class ProtocolTests
    {
        private static IMRequest ReadBack(IMRequest request)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                request.Serialize(stream, 0);
                byte[] buffer = stream.ToArray();
                Head head = new Head();
                head.Deserialize(buffer, 0);
                Assert.Equal(Commands.MessageRequest, head.Command);
                IMRequest back = new IMRequest();
                back.Deserialize(new MemoryStream(buffer), 0);
                return back;
            }
        }

        [Fact]
        public void MessageKeepsEveryFieldItWrote()
        {
            DateTime sent = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Local);
            Font font = new Font(FontFamily.GenericSansSerif.Name, 14f, FontStyle.Bold | FontStyle.Italic | FontStyle.Underline, GraphicsUnit.Point);
            IMRequest request = new IMRequest(Version.V_0001, 7, 0xAA)
            {
                FragmentID = 3,
                SendUserIdentity = "alice",
                ReceiveUserIdentity = "bob",
                SendDateTime = sent,
                Encode = Encoding.Unicode,
                FontStyle = font,
                FontColor = Color.FromArgb(200, 10, 20, 30)
            };
            request.Message = request.Encode.GetBytes("你好 <pic|smile/> world");

            IMRequest back = ReadBack(request);

            Assert.Equal(3, back.FragmentID);
            Assert.Equal("alice", back.SendUserIdentity);
            Assert.Equal("bob", back.ReceiveUserIdentity);
            Assert.Equal(sent, back.SendDateTime);
            Assert.Equal("你好 <pic|smile/> world", back.Encode.GetString(back.Message));
            Assert.Equal(font.Name, back.FontStyle.Name);
            Assert.Equal(14f, back.FontStyle.Size);
            Assert.True(back.FontStyle.Bold);
            Assert.True(back.FontStyle.Italic);
            Assert.True(back.FontStyle.Underline);
            Assert.Equal(Color.FromArgb(200, 10, 20, 30).ToArgb(), back.FontColor.ToArgb());
        }

        [Fact]
        public void FileOfferCarriesTheTransferPort()
        {
            FileTransferModel offer = new FileTransferModel { ID = "md5", RemotePoint = new IPEndPoint(IPAddress.Parse("0.0.0.0"), 50123) };
            IMRequest request = new IMRequest(Version.V_0001, 1, 0xAA)
            {
                FragmentID = 57,
                Message = P2PHelper.GetBinaryFormatData(offer)
            };

            FileTransferModel back = (FileTransferModel)P2PHelper.RetrieveObject(ReadBack(request).Message);

            Assert.Equal("md5", back.ID);
            Assert.Equal(50123, back.RemotePoint.Port);
            back.RemotePoint.Address = IPAddress.Loopback;
            Assert.Equal(new IPEndPoint(IPAddress.Loopback, 50123), back.RemotePoint);
        }

        [Fact]
        public void ToIntReadsNumbersAndFallsBackOnTheRest()
        {
            Assert.Equal(12, DigitalConvert.ToInt(" 12 ", 0));
            Assert.Equal(40, DigitalConvert.ToInt(40.2d, 0));
            Assert.Equal(7, DigitalConvert.ToInt(7L, 0));
            Assert.Equal(-1, DigitalConvert.ToInt("", -1));
            Assert.Equal(-1, DigitalConvert.ToInt("abc", -1));
            Assert.Equal(-1, DigitalConvert.ToInt(null, -1));
            Assert.Equal(-1, DigitalConvert.ToInt(long.MaxValue, -1));
        }
    }
}

/*
 * Starts a one-friend chat client from six command-line arguments: own account, own name and own
 * UDP port, then the friend's account, name and address:port. With valid input it points the
 * message database at the current directory and records the user and a one-friend group in
 * AppStaticData. It also caches every GIF in the Emoticons folder under the program directory,
 * starts a UdpService on the given port and shows the chat window as MainWindow. Incoming
 * datagrams are queued to the UI dispatcher, where Receive decodes them, finds the sender's window
 * and routes by FragmentID. Only the default case is saved to the database.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using Software.Net.Sockets;
using Solredex.CC.AppStaticHelper;
using Solredex.CC.ChatModel;
using Solredex.CC.ChatService;
using Solredex.CC.DigitalHelper;
using Solredex.CC.MainModel;
using Solredex.CC.Protocol;
using Solredex.CC.Protocols;

namespace Solredex.CC.ChatWindow
{
    /// <summary>
    /// 启动：为一个好友打开聊天窗口
    /// </summary>
    public partial class App
    {
        /// <summary>
        /// Assigned in Application_Startup before the receive handler is attached, so Receive
        /// always finds it set.
        /// </summary>
        private ChatMessagesDAL chatMesDal;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            string[] args = e.Args;
            int port;
            IPEndPoint friendPoint;
            // A wrong argument count, a non-numeric port or an endpoint that ParseEndPoint rejects
            // shows the usage text and exits with code 1. The assignment inside the condition runs
            // only after the first two checks pass.
            if (args.Length != 6 || !int.TryParse(args[2], out port) || (friendPoint = ParseEndPoint(args[5])) == null)
            {
                MessageBox.Show("ChatWindow 自己的账号 自己的名字 自己的UDP端口 好友账号 好友名字 好友地址:端口\n例如：ChatWindow alice Alice 9001 bob Bob 127.0.0.1:9002", "参数");
                Shutdown(1);
                return;
            }
            // The database goes in the current working directory, while emoticons come from the
            // program directory, so launching from another folder uses a different msg.db.
            Properties["DataBasePath"] = Environment.CurrentDirectory;
            chatMesDal = new ChatMessagesDAL(Properties["DataBasePath"] + "\\msg.db");
            AppStaticData.CurrentUserInfo = new AccountInfoModel { UserIdentity = args[0], RealName = args[1], ActiveState = ActiveStates.OnLine };
            AccountInfoModel friend = new AccountInfoModel { UserIdentity = args[3], RealName = args[4], IpAddress = friendPoint, ActiveState = ActiveStates.OnLine };
            CarteGroup group = new CarteGroup();
            group.FriedList.Add(friend);
            AppStaticData.GroupFriendList.Add(group);
            // Each GIF is read fully into memory and keyed by its file name without extension.
            // That key is what the emoticon window stores in an image's Tag and what is later
            // written as <pic|key/>.
            foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Emoticons"), "*.gif"))
            {
                AppStaticData.ProjectCacheGifList.Add(new ProjectCacheGifModel { Key = Path.GetFileNameWithoutExtension(file), Binarys = File.ReadAllBytes(file) });
            }

            AppStaticData.NetWorkServer = new UdpService(IPAddress.Any, port);
            // BeginInvoke queues Receive on the UI dispatcher without blocking the caller, so
            // window updates and database writes run on the UI thread.
            AppStaticData.NetWorkServer.ReceiveEventHendler += (message, from) => Dispatcher.BeginInvoke(new Action(() => Receive(message, from)));
            AppStaticData.NetWorkServer.Start();

            ChatToolWindow window = new ChatToolWindow { DataContext = friend };
            // This back-link from the friend model to its window is how Receive finds the window
            // for an incoming sender.
            friend.ChatWindow = window;
            MainWindow = window;
            window.Show();
        }

        private static IPEndPoint ParseEndPoint(string text)
        {
            string[] parts = text.Split(':');
            IPAddress address;
            int port;
            return parts.Length == 2 && IPAddress.TryParse(parts[0], out address) && int.TryParse(parts[1], out port) ? new IPEndPoint(address, port) : null;
        }

        /// <summary>
        /// 把好友发来的消息交给其聊天窗口
        /// </summary>
        private void Receive(byte[] message, IPEndPoint from)
        {
            // Any exception while decoding, looking up or dispatching is caught and ignored, so a
            // bad datagram is dropped without notice.
            try
            {
                // The header is decoded only to filter by Command; the full request is then
                // decoded again from offset 0 of the same buffer.
                Head head = new Head();
                head.Deserialize(message, 0);
                if (head.Command != Commands.MessageRequest)
                {
                    return;
                }
                IMRequest request = new IMRequest();
                request.Deserialize(new MemoryStream(message), 0);
                // The sender is matched by the account carried inside the request, not by the
                // datagram's source address; an unknown account is ignored.
                AccountInfoModel friend = AppStaticData.GroupFriendList.SelectMany(g => g.FriedList).FirstOrDefault(m => m.UserIdentity == request.SendUserIdentity);
                ChatToolWindow window = friend == null ? null : friend.ChatWindow as ChatToolWindow;
                if (window == null)
                {
                    return;
                }
                // The three listed FragmentID values go to WindowShake, ReceiverFileInfo and
                // ConfirmReceiverFileInfo. The latter two get a FileTransferModel rebuilt from
                // Message together with the source endpoint; every other value is shown as a chat
                // message.
                switch (request.FragmentID)
                {
                    case 56:
                        window.WindowShake(request);
                        break;
                    case 57:
                        window.ReceiverFileInfo((FileTransferModel)P2PHelper.RetrieveObject(request.Message), from);
                        break;
                    case 64:
                        window.ConfirmReceiverFileInfo((FileTransferModel)P2PHelper.RetrieveObject(request.Message), from);
                        break;
                    default:
                        window.ShowMessage = request;
                        // The whole raw datagram is stored, not just the text, keyed by the
                        // friend's account and the sender-supplied SendDateTime.
                        chatMesDal.Add(new ChatMessageModel { Account = friend.UserIdentity, SendTime = request.SendDateTime, Message = message });
                        break;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}

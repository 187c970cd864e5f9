/*
 * Runs a peer-to-peer file transfer over one UDP socket, acting as sender or receiver depending on
 * which messages arrive. The sender registers a file with CreateFileTransferManager, which opens
 * the stream, starts a SendService and announces the file. The receiver answers through
 * ConfirmReceiverFileInfo with its own endpoint. Receive then dispatches by fragment ID: the
 * receiver asks for packet numbers (66), the sender reads and queues them, the receiver writes
 * each packet at its offset and acknowledges it (68), and a final 69 closes both sides. Streams
 * and services are kept in keyed lists that share the transfer ID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Solredex.CC.ChatModel;
using Solredex.CC.DigitalHelper;
using Solredex.CC.MainModel;
using Solredex.CC.Protocol;
using Software.Net.Sockets;
using Solredex.CC.Protocols;
using Solredex.CC.AppStaticHelper;
using System.Net.Sockets;

namespace Solredex.CC.ChatWindow
{
    /// <summary>
    /// 文件传输管理器
    /// </summary>
    public class FileTransferManager
    {

        /// <summary>
        /// Owner window, used to record file entries and to close finished transfers.
        /// </summary>
        private ChatToolWindow chatWindow;
        /// <summary>
       /// 传输端口
       /// </summary>
        public UdpService TransferUdp;
        //分包大小
        public int file_PacketSize = 760;
        //文件传输列表
        public List<FileTransferModel> m_FileTransferList = new List<FileTransferModel>();
        //文件流列表
        public List<KeyValuePair<string, FileStream>> m_FileStreamList = new List<KeyValuePair<string, FileStream>>();
        //文件发送
        public List<KeyValuePair<string, SendService>> m_SendService = new List<KeyValuePair<string, SendService>>();
        //文件接收
        public List<KeyValuePair<string, ResService>> m_ResService = new List<KeyValuePair<string, ResService>>();
        /// <summary>
        /// 构造函数
        /// </summary>
        public FileTransferManager(ChatToolWindow chatToolWindow)
        {
            chatWindow = chatToolWindow;
            // Bound on every local address with port 0 passed in; the endpoint announced to peers
            // is read back through AppStaticData.GetIPEndPointListen.
            TransferUdp = new UdpService(IPAddress.Any, 0);
            TransferUdp.NetworkEventHendler += netstate;
            // Every incoming datagram for every transfer arrives at Receive.
            TransferUdp.ReceiveEventHendler += Receive;
            TransferUdp.Start();
        }

        /// <summary>
        /// 状态
        /// </summary>
        /// <param name="state"></param>
        private void netstate(Software.Net.NetworkState state)
        {
        }
        #region 接收指令
        /// <summary>
        /// 接受数据
        /// </summary>
        /// <param name="message"></param>
        /// <param name="ep"></param>
        private void Receive(byte[] message, IPEndPoint ep)
        {
            // Each datagram waits one second before it is parsed.
            Thread.Sleep(1000);
            try
            {


                Head head = new Head();
                head.Deserialize(message, 0);

                // Only MessageRequest heads are handled; other commands are dropped, and any parse
                // failure falls into the empty catch.
                if (head.Command == Commands.MessageRequest)
                {

                    Dispatcher dispatcher = Application.Current.Dispatcher;
                    // The body is parsed and handled on the UI dispatcher, since several branches
                    // build controls and close chat window lists.
                    dispatcher.BeginInvoke(new Action(delegate()
                    {
                        MemoryStream ms = new MemoryStream(message);
                        IMRequest request = new IMRequest();
                        request.Deserialize(ms, 0);
                        //远程连接地址请求
                        if (request.FragmentID == 64)
                        {
                            // Fragment 64 carries the peer's FileTransferModel with the endpoint
                            // set by its ConfirmReceiverFileInfo. The local entry with the same ID
                            // adopts that endpoint as the target for later commands; unknown IDs
                            // are ignored.
                            FileTransferModel model = P2PHelper.RetrieveObject(request.Message) as FileTransferModel;
                            FileTransferModel fileTransferModel = m_FileTransferList.FirstOrDefault(m => m.ID == model.ID);
                            if (fileTransferModel != null)
                            {
                                fileTransferModel.RemotePoint = model.RemotePoint;
                                FileInfoControl fileInfoControl = new FileInfoControl()
                                {
                                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                                };

                                fileInfoControl.InsertFileShow(fileTransferModel);

                                fileInfoControl.bnt_Save.Visibility = Visibility.Collapsed;

                                fileInfoControl.bnt_Canceled.Click += chatWindow.bnt_Canceled_Click;
                                fileInfoControl.bnt_Canceled.Tag = fileTransferModel.ID;

                                chatWindow.FileRecord();
                            }
                        }


                        //取消传输
                        if (request.FragmentID == 65)
                        {
                            FileTransferModel model = P2PHelper.RetrieveObject(request.Message) as FileTransferModel;


                            // Fragment 65 is a cancel: it searches each friend group for the
                            // sending user and closes the entry in that friend's chat window,
                            // stopping at the first group that contains them. Nothing is closed if
                            // that friend has no window.
                            foreach (CarteGroup carteGroup in AppStaticData.GroupFriendList)
                            {
                                AccountInfoModel accountInfoModel = carteGroup.FriedList.FirstOrDefault(m => m.UserIdentity == request.SendUserIdentity);
                                if (accountInfoModel != null)
                                {
                                    ChatToolWindow chatToolWindow = (ChatToolWindow)accountInfoModel.ChatWindow;
                                    if (chatToolWindow != null) chatToolWindow.CloseFileList(model.ID, "对方已经取消发送");
                                    break;
                                }
                            }


                        }

                        //传输文件
                        if (request.FragmentID == 66)
                        {
                            //发送端
                            TransferModel transferModel = P2PHelper.RetrieveObject(request.Message) as TransferModel;

                            // Fragment 66 arrives on the sending side as a request for one packet
                            // number. A default pair with a null Value means no send service has
                            // that ID, so the request is ignored.
                            KeyValuePair<string, SendService> keyValuePair = m_SendService.FirstOrDefault(m => m.Key == transferModel.Id);
                            if (keyValuePair.Value != null)
                            {

                                var fileStream = m_FileStreamList.FirstOrDefault(m => m.Key == transferModel.Id);

                                // Null when reading failed; then nothing is queued, and the
                                // receiver's ResService loop asks again later.
                                byte[] fileByte = GetFileByte(fileStream.Value, transferModel.FileNumber);
                                if (fileByte != null)
                                {
                                    transferModel.FileByte = fileByte;

                                    #region 传输文件


                                    lock (keyValuePair.Value.TransList)
                                    {
                                        //发送数据
                                        keyValuePair.Value.TransList.Add( transferModel);
                                    }
                                    #endregion
                                }
                            }
                        }


                        //某个文件传输
                        if (request.FragmentID == (byte)FileOpType.send)
                        {
                            //接收端

                            TransferModel transferModel = P2PHelper.RetrieveObject(request.Message) as TransferModel;

                            // FileOpType.send arrives on the receiving side with one packet; e.g.
                            // packet 3 with 760-byte packets is written at offset 2280, so packets
                            // may arrive in any order.
                            FileTransferModel fileTransferModel = m_FileTransferList.FirstOrDefault(m => m.ID == transferModel.Id);
                            KeyValuePair<string, ResService> resService = m_ResService.FirstOrDefault(m => m.Key == transferModel.Id);

                            if (fileTransferModel != null)
                            {
                                var result = m_FileStreamList.FirstOrDefault(m => m.Key == fileTransferModel.ID);
                                result.Value.Position = transferModel.FileNumber * file_PacketSize;
                                result.Value.Write(transferModel.FileByte, 0, transferModel.FileByte.Length);

                                //从请求列表中移除
                                lock (resService.Value.RequesSendList)
                                {
                                    // The 30 matches the RequesSendList array size in ResService.
                                    // Clearing the slot lets the request loop put the next pending
                                    // number there. A packet whose slot is already clear, such as
                                    // a duplicate, is written again but not acknowledged again.
                                    for (int i = 0; i < 30; i++)
                                    {
                                        if (resService.Value.RequesSendList[i] != null && resService.Value.RequesSendList[i].Transfer.Id == transferModel.Id
                                      && resService.Value.RequesSendList[i].Transfer.FileNumber == transferModel.FileNumber)
                                        {
                                            resService.Value.RequesSendList[i] = null;

                                            // Drops the payload before the model is echoed back as
                                            // acknowledgement 68, so only the ID and packet number
                                            // travel.
                                            transferModel.FileByte = null;

                                            //发送确认
                                            SendTransfer.SendiMRequestInfo(68, fileTransferModel.RemotePoint, transferModel, TransferUdp);
                                            break;
                                        }
                                    }
                                }

                            

                                //将序号移动到确定队列
                                lock (resService.Value.ConfirmResList)
                                {

                                    // ResService moves a number into ConfirmResList before it
                                    // requests that packet, so the matching entry is looked up
                                    // here and marked as received.
                                    ResInfo confirmResInfo = resService.Value.ConfirmResList.FirstOrDefault(m => m.FileNumber == transferModel.FileNumber);
                                    confirmResInfo.IsConfirmed = true;//接受确认

                                    //接受文件结束
                                    if (resService.Value.ConfirmResList.Count == fileTransferModel.FileSumLengh)
                                    {
                                        // Completion needs two things: every packet number has
                                        // been moved into ConfirmResList, so the count equals
                                        // FileSumLengh, and none of them is still unconfirmed.
                                        // Only then is 69 sent to the sender and the local entry
                                        // closed.
                                        ResInfo unconfirmed = resService.Value.ConfirmResList.FirstOrDefault(m => m.IsConfirmed == false);
                                        if (unconfirmed == null)
                                        {
                                            SendTransfer.SendiMRequestInfo(69, fileTransferModel.RemotePoint, new TransferModel { Id = transferModel.Id }, TransferUdp);

                                            chatWindow.CloseFileList(fileTransferModel.ID, "已接收完成", false);
                                        }
                                    }

                                }
                            }
                        }
                        //确认数据
                        if (request.FragmentID == 68)
                        {
                            


                            // Fragment 68 is the receiver's acknowledgement on the sending side.
                            // It frees the SendList slot that matches both the ID and the packet
                            // number.
                            TransferModel transferModel = P2PHelper.RetrieveObject(request.Message) as TransferModel;

                            FileTransferModel fileTransferModel = m_FileTransferList.FirstOrDefault(m => m.ID == transferModel.Id);

                            KeyValuePair<string, SendService> keyValuePair = m_SendService.FirstOrDefault(m => m.Key == transferModel.Id);


                            //从确认列表中移除
                            if (keyValuePair.Value != null)
                            {
                                lock (keyValuePair.Value.SendList)
                                {
                                    for (int i = 0; i < 30; i++)
                                    {
                                        if (keyValuePair.Value.SendList[i] != null && keyValuePair.Value.SendList[i].Transfer.Id == transferModel.Id
                                      && keyValuePair.Value.SendList[i].Transfer.FileNumber == transferModel.FileNumber)
                                        {
                                            keyValuePair.Value.SendList[i] = null;
                                            break;
                                        }
                                    }
                                }

                               
                            }
                        }

                        //结束传输
                        if (request.FragmentID == 69)
                        {


                            TransferModel transferModel = P2PHelper.RetrieveObject(request.Message) as TransferModel;
                            // Fragment 69 closes the send side once the receiver has confirmed
                            // every packet.
                            chatWindow.CloseFileList(transferModel.Id, "已发送完成", false);
                        }

                    }));


                }
            }
            catch
            { }
        }

        /// <summary>
        /// 传输文件大小显示
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="_compactFormat"></param>
        /// <returns></returns>
        public string FormatBytes(double bytes, bool _compactFormat = true)
        {
            // Same conversion as FileInfoControl.FormatBytes: e.g. a 2000-byte file becomes "1.95
            // KB".
            int unit = 0;

            while (bytes > 1024)
            {
                bytes /= 1024;
                unit += 1;
            }

            string decimalValue = _compactFormat ? bytes.ToString("F") + " " : ((int)bytes).ToString();

            return decimalValue + ((Unit)unit);
        }

        private enum Unit
        {
            B,
            KB,
            MB,
            GB,
            ER
        }
        #endregion
        #region 发起文件传输请求
        /// <summary>
        /// 文件传输
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="accountInfoModel"></param>
        public FileTransferModel CreateFileTransferManager(string fileName, AccountInfoModel accountInfoModel)
        {
            FileTransferModel fileTransferModel = new FileTransferModel();

            try
            {
                // Pauses half a second before the endpoint is built.
                Thread.Sleep(500);

                //获得端点
                byte[] ipByte = AppStaticData.GetIPEndPointListen(TransferUdp).ToArray<byte>();
                // Copies the listening endpoint bytes into a SocketAddress and lets
                // IPEndPoint.Create decode them into an address and port.
                SocketAddress sac = new SocketAddress(AddressFamily.InterNetwork, ipByte.Length);
                for (int i = 0; i < sac.Size; i++)
                {
                    sac[i] = ipByte[i];
                }
                IPEndPoint lep = (IPEndPoint)new IPEndPoint(0, 0).Create(sac);


                //构造对象
                fileTransferModel.RemotePoint = lep;

                FileInfo fileInfo = new FileInfo(fileName);//文件
                // An empty file returns a model holding only the endpoint: it has no ID, nothing
                // is registered and no announcement is sent.
                if (fileInfo.Length == 0)
                {
                    return fileTransferModel;
                }
                // Opened read-only with read sharing, a one-packet buffer and asynchronous mode.
                // The stream stays open in m_FileStreamList for GetFileByte.
                FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read, file_PacketSize, true);

                // The packet count rounds up: 2000 bytes gives 2 whole packets plus a 480-byte
                // remainder, so 3. A 500-byte file gives 0 and is set to 1.
                long transferSum = fileStream.Length / file_PacketSize;//总分包数

                if (transferSum == 0)
                {
                    transferSum = 1;
                }
                else if (fileStream.Length % file_PacketSize != 0 && (fileStream.Length % file_PacketSize <= file_PacketSize))
                {
                    transferSum++;
                }


                //文件初始化信息
                fileTransferModel.ID = Guid.NewGuid().ToString();
                fileTransferModel.FileName = fileInfo.Name;
                fileTransferModel.FileSuffix = fileInfo.Extension;
                fileTransferModel.FilePath = fileInfo.FullName;
                fileTransferModel.FileLength = fileInfo.Length;
                fileTransferModel.FileLengthString = FormatBytes(fileInfo.Length, true);
                fileTransferModel.FileSumLengh = transferSum;

                fileTransferModel.Identity = true;

                // Registered in each list under the new ID before 57 goes out, so later requests
                // carrying this ID can find the stream and send service.
                m_FileTransferList.Add(fileTransferModel);

                //创建发送服务
                SendService sendService = new SendService(fileTransferModel, TransferUdp);
                sendService.Start();
                m_FileStreamList.Add(new KeyValuePair<string, FileStream>(fileTransferModel.ID, fileStream));
                m_SendService.Add(new KeyValuePair<string, SendService>(fileTransferModel.ID, sendService));

                //发送消息,先发送端口;
                SendTransfer.SendiMRequestInfo(57, accountInfoModel, fileTransferModel, TransferUdp);

            }
            catch (Exception)
            {
            }
            // On any exception the partly filled model is still returned, and it may already be
            // registered.
            return fileTransferModel;
        }
        /// <summary>
        /// 确认文件发送端
        /// </summary>
        /// <param name="fileTransferModel"></param>
        /// <param name="iPEndPoint"></param>
        public void ConfirmReceiverFileInfo(FileTransferModel fileTransferModel, IPEndPoint iPEndPoint)
        {
            //获得端点
            byte[] ipByte = AppStaticData.GetIPEndPointListen(TransferUdp).ToArray<byte>();
            SocketAddress sac = new SocketAddress(AddressFamily.InterNetwork, ipByte.Length);
            for (int i = 0; i < sac.Size; i++)
            {
                sac[i] = ipByte[i];
            }
            IPEndPoint lep = (IPEndPoint)new IPEndPoint(0, 0).Create(sac);

            // Overwrites the caller's RemotePoint with this side's endpoint. The 64 handler in the
            // peer's Receive copies it into its own entry with the same ID.
            fileTransferModel.RemotePoint = lep;

            //发送消息,验证对端端口开启
            SendTransfer.SendiMRequestInfo(64, fileTransferModel, iPEndPoint, TransferUdp);
        }

        #endregion

        /// <summary>
        /// 在迁移文件流中取得相对应的包内容
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="fileNumber"></param>
        /// <returns></returns>
        private byte[] GetFileByte(FileStream fs, long fileNumber)
        {
            byte[] data = null;

            try
            {
                // The packet's byte offset; e.g. packet 2 starts at 1520.
                int position = DigitalConvert.ToInt(fileNumber * file_PacketSize, 0);

                byte[] buffer = new byte[file_PacketSize];

                fs.Position = position;

                fs.Read(buffer, 0, buffer.Length);

                // Trims the last packet to what is left: for a 2000-byte file, packet 2 holds 480
                // bytes, so a 480-byte array is returned; earlier packets get the full 760.
                data = new byte[DigitalConvert.ToInt(fs.Length - position < file_PacketSize ? fs.Length - position : file_PacketSize, 0)];
                Buffer.BlockCopy(buffer, 0, data, 0, data.Length);
            }
            catch (Exception)
            {


            }
            // Null if seeking or reading threw; the 66 handler then queues nothing.
            return data;
        }
        //从迁移文件读完后回调
        private void OnReadCompletion(IAsyncResult asyncResult)
        {

        }

    }

}

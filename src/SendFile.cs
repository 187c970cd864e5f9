/*
 * Wraps outgoing messages in IMRequest packets and sends them over UDP, and runs a background
 * sender that moves queued file transfer chunks onto the wire. Each SendTransfer overload reads a
 * sequence number from AppStaticData, stamps the current user as sender, fills Message with either
 * encoded text or a binary-formatted model, serializes the packet into a memory stream and sends
 * its bytes to an endpoint. SendService moves TransferModel items from TransList into a 30-slot
 * SendList, and its thread sends every filled slot to the RemotePoint of the FileTransferModel
 * given at construction. Nothing queued in TransList is sent until Start has run the thread.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Software.Net.Sockets;
using Solredex.CC.AppStaticHelper;
using Solredex.CC.ChatModel;
using Solredex.CC.DigitalHelper;
using Solredex.CC.MainModel;
using Solredex.CC.Protocol;
using Solredex.CC.Protocols;
using Version = Solredex.CC.Protocols.Version;

namespace Solredex.CC.ChatWindow
{
    public static class SendTransfer
    {
        /// <summary>
        /// 发送文件收发请求信息
        /// </summary>
        /// <param name="accountInfoModel"></param>
        /// <param name="Message"></param>
        /// <param name="udpService"></param>
        public static void SendiMRequestInfo(byte FragmentID, AccountInfoModel accountInfoModel, string Message, UdpService udpService)
        {
            // The sequence stamped on this packet is whatever AppStaticData.Sequence returns at
            // this moment; all overloads read it the same way.
            uint sequence = AppStaticData.Sequence;
            IMRequest imRequest = new IMRequest(Version.V_0001, sequence, (byte)IMMessageType.ordinary);
            imRequest.FragmentID = FragmentID;
            imRequest.SendUserIdentity = AppStaticData.CurrentUserInfo.UserIdentity;
            imRequest.ReceiveUserIdentity = accountInfoModel.UserIdentity;
            // The text becomes bytes through the request's own Encode encoding, so the bytes sent
            // depend on that encoding.
            imRequest.Message = imRequest.Encode.GetBytes(Message);
            using (MemoryStream stream = new MemoryStream())
            {
                imRequest.Serialize(stream, 0);
                // The packet goes to the account's IpAddress, and ReceiveUserIdentity names that
                // same account.
                udpService.Send(stream.ToArray(), accountInfoModel.IpAddress);
            }
        }

        /// <summary>
        /// 发送文件收发请求信息
        /// </summary>
        /// <param name="accountInfoModel"></param>
        /// <param name="fileTransferModel"></param>
        /// <param name="udpService"></param>
        public static void SendiMRequestInfo(byte FragmentID, AccountInfoModel accountInfoModel, FileTransferModel fileTransferModel, UdpService udpService)
        {
            uint sequence = AppStaticData.Sequence;
            IMRequest imRequest = new IMRequest(Version.V_0001, sequence, (byte)IMMessageType.ordinary);
            imRequest.FragmentID = FragmentID;
            imRequest.SendUserIdentity = AppStaticData.CurrentUserInfo.UserIdentity;
            imRequest.ReceiveUserIdentity = accountInfoModel.UserIdentity;
            // Unlike the text overload, the body is the binary-formatted FileTransferModel, so the
            // receiver gets the model rather than plain text.
            imRequest.Message = P2PHelper.GetBinaryFormatData(fileTransferModel);
            using (MemoryStream stream = new MemoryStream())
            {
                imRequest.Serialize(stream, 0);
                udpService.Send(stream.ToArray(), accountInfoModel.IpAddress);
            }
        }

        /// <summary>
        /// Same as the model overload, but addressed to an explicit endpoint; ReceiveUserIdentity
        /// is left unset because no account is given.
        /// </summary>
        public static void SendiMRequestInfo(byte FragmentID, FileTransferModel fileTransferModel, IPEndPoint iPEndPoint, UdpService udpService)
        {
            uint sequence = AppStaticData.Sequence;
            IMRequest imRequest = new IMRequest(Version.V_0001, sequence, (byte)IMMessageType.ordinary);
            imRequest.FragmentID = FragmentID;
            imRequest.SendUserIdentity = AppStaticData.CurrentUserInfo.UserIdentity;
            imRequest.Message = P2PHelper.GetBinaryFormatData(fileTransferModel);
            using (MemoryStream stream = new MemoryStream())
            {
                imRequest.Serialize(stream, 0);
                udpService.Send(stream.ToArray(), iPEndPoint);
            }
        }

        /// <summary>
        /// Sends to the RemotePoint carried inside the model itself; ReceiveUserIdentity is not
        /// set.
        /// </summary>
        public static void SendiMRequestInfo(byte FragmentID, FileTransferModel fileTransferModel, UdpService udpService)
        {
            uint sequence = AppStaticData.Sequence;
            IMRequest imRequest = new IMRequest(Version.V_0001, sequence, (byte)IMMessageType.ordinary);
            imRequest.FragmentID = FragmentID;
            imRequest.SendUserIdentity = AppStaticData.CurrentUserInfo.UserIdentity;
            imRequest.Message = P2PHelper.GetBinaryFormatData(fileTransferModel);
            using (MemoryStream stream = new MemoryStream())
            {
                imRequest.Serialize(stream, 0);
                udpService.Send(stream.ToArray(), fileTransferModel.RemotePoint);
            }
        }

        /// <summary>
        /// SendService uses this overload for each queued chunk: the body is the binary-formatted
        /// TransferModel and the target is the endpoint passed in.
        /// </summary>
        public static void SendiMRequestInfo(byte FragmentID, IPEndPoint remotePoint, TransferModel transferModel, UdpService udpService)
        {
            uint sequence = AppStaticData.Sequence;
            IMRequest imRequest = new IMRequest(Version.V_0001, sequence, (byte)IMMessageType.ordinary);
            imRequest.FragmentID = FragmentID;
            imRequest.SendUserIdentity = AppStaticData.CurrentUserInfo.UserIdentity;
            imRequest.Message = P2PHelper.GetBinaryFormatData(transferModel);
            using (MemoryStream stream = new MemoryStream())
            {
                imRequest.Serialize(stream, 0);
                udpService.Send(stream.ToArray(), remotePoint);
            }
        }
    }

    public class SendService
    {
        public FileTransferModel m_FileTransferModel;
        private UdpService TransferUdp;
        private Thread m_SendThread;
        /// <summary>
        /// SendList is a fixed window of 30 slots where null means free; TransList holds any number
        /// of waiting items until the thread moves them into free slots.
        /// </summary>
        public TransferInfo[] SendList = new TransferInfo[30];
        public List<TransferModel> TransList = new List<TransferModel>();

        public SendService(FileTransferModel fileTransferModel, UdpService transferUdp)
        {
            m_FileTransferModel = fileTransferModel;
            TransferUdp = transferUdp;
        }

        /// <summary>
        /// Runs forever with a 3 ms pause per pass. The first half sends and frees every filled
        /// slot, and the second half refills free slots for the next pass.
        /// </summary>
        private void StartSendThread()
        {
            while (true)
            {
                Thread.Sleep(3);
                try
                {
                    // Sending and clearing both happen under the SendList lock, so within one pass
                    // slots are sent in order from 0 to 29.
                    lock (SendList)
                    {
                        for (int i = 0; i < 30; i++)
                        {
                            if (SendList[i] != null)
                            {
                                SendTransfer.SendiMRequestInfo((byte)FileOpType.send, m_FileTransferModel.RemotePoint, SendList[i].Transfer, TransferUdp);
                                SendList[i] = null;
                            }
                        }
                    }
                    lock (SendList)
                    {
                        for (int i = 0; i < 30; i++)
                        {
                            // Each free slot takes at most one item, the first in TransList order;
                            // with 30 free slots and 45 queued items, 30 move across in this pass
                            // and 15 wait.
                            if (SendList[i] == null)
                            {
                                lock (TransList)
                                {
                                    foreach (TransferModel item in TransList)
                                    {
                                        SendList[i] = new TransferInfo()
                                        {
                                            Transfer = item
                                        };
                                        // Breaking right after Remove stops the foreach before its
                                        // enumerator advances over the changed list, which List<T>
                                        // would reject with an exception.
                                        TransList.Remove(item);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Creates the sender thread only if none exists, so a second call does nothing; as a
        /// background thread it does not keep the process alive.
        /// </summary>
        public void Start()
        {
            if (m_SendThread == null)
            {
                m_SendThread = new Thread(StartSendThread);
                m_SendThread.IsBackground = true;
                // The thread name is built from the current tick count.
                m_SendThread.Name = "SendFile_" + Math.Round((double)DateTime.Now.Ticks).ToString();
                m_SendThread.Start();
            }
        }

        /// <summary>
        /// Clears the field after aborting so a later Start can create a new thread; items still in
        /// SendList or TransList are left where they are.
        /// </summary>
        public void Stop()
        {
            if (m_SendThread != null)
            {
                m_SendThread.Abort();
                m_SendThread = null;
            }
        }
    }
}

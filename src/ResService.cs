/*
 * Drives the receiving side of a transfer. It keeps every packet number, places at most 30 at a
 * time into an in-flight array and asks the sender for them with command 66 over the shared UDP
 * service. InitRequestResList fills the pending list, and Start launches a background loop that
 * resends stale requests and tops up free slots. FileTransferManager clears a slot and marks its
 * number confirmed when the packet arrives. It declares the file complete once every number sits
 * confirmed in ConfirmResList.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using Solredex.CC.ChatModel;
using Solredex.CC.DigitalHelper;
using Solredex.CC.MainModel;
using Solredex.CC.Protocol;
using System.Threading;
using Software.Net.Sockets;
namespace Solredex.CC.ChatWindow
{
    /// <summary>
    /// 服务器请求发送分包服务
    /// </summary>
    public class ResService
    {
        /// <summary>
        /// Adds one unconfirmed entry per packet number from 0 to fileSumLengh - 1. Nothing is
        /// requested until this has filled the pending list, and a count of zero adds nothing.
        /// </summary>
        public void InitRequestResList(string key, long fileSumLengh)
        {

            for (long i = 0; i < fileSumLengh; i++)
            {
                RequestResList.Add(new ResInfo()
                {
                      FileNumber =i,IsConfirmed=false
                });
            }
        }
        /// <summary>
        /// 请求列表
        /// </summary>
        private List<ResInfo> RequestResList = new List<ResInfo>();
        /// <summary>
        /// 请求确认
        /// </summary>
        public List<ResInfo> ConfirmResList = new List<ResInfo>();

        ///<summary>
        /// 发送数据队列
        /// </summary>
        public TransferInfo[] RequesSendList = new TransferInfo[30];
        /// <summary>
        /// 构造函数
        /// </summary>
        public ResService(FileTransferModel fileTransferModel, UdpService transferUdp)
        {
            m_FileTransferModel = fileTransferModel;
            TransferUdp = transferUdp;
        }
        private FileTransferModel m_FileTransferModel;
        private UdpService TransferUdp;

        #region 服务线程，包含发送线程中与接受线程中
        
        private Thread m_RequeSendThread;
        //请求发送线程
        private void StartRequeSendThread()
        {
            while (true)
            {
                // Polls every 3 ms. Each pass holds RequesSendList while it may also lock
                // RequestResList and then ConfirmResList, always in that order.
                Thread.Sleep(3);
                try
                {
                    lock (RequesSendList)
                    {



                        for (int i = 0; i < RequesSendList.Length; i++)
                        {
                            if (RequesSendList[i] != null)
                            {

                                // A fresh slot is sent at once and its count raised, so later
                                // passes only consider resending it.
                                if (RequesSendList[i].SendCount == 0)
                                {
                                    SendTransfer.SendiMRequestInfo(66, m_FileTransferModel.RemotePoint, RequesSendList[i].Transfer, TransferUdp);
                                    RequesSendList[i].SendCount++;
                                }
                                else
                                {
                                    TimeSpan timeSpan = DateTime.Now - RequesSendList[i].SendDateTime;
                                    // Resent with a new timestamp once the elapsed span's Seconds
                                    // value passes 5; SendCount stays at 1.
                                    if (timeSpan.Seconds > 5)
                                    {

                                        SendTransfer.SendiMRequestInfo(66, m_FileTransferModel.RemotePoint, RequesSendList[i].Transfer, TransferUdp);
                                        RequesSendList[i].SendDateTime = DateTime.Now;
                                    }
                                }
                            }
                        
                        }
                    }

                    lock (RequesSendList)
                    {
                        //添加请求
                        for (int i = 0; i < RequesSendList.Length; i++)
                        {
                            if (RequesSendList[i] == null)
                            {
                                lock (RequestResList)
                                {
                                    // Each empty slot takes the first unconfirmed pending number:
                                    // with 0 to 99 pending and all 30 slots free, one pass fills
                                    // the slots with 0 to 29 in order. Removing the item is
                                    // followed at once by break, so the enumerator never advances
                                    // after the change.
                                    foreach (ResInfo item in RequestResList)
                                    {
                                        if (!item.IsConfirmed)
                                        {
                                            TransferModel transferModel = new TransferModel
                                                                              {
                                                                                  Id = m_FileTransferModel.ID,
                                                                                  FileNumber = item.FileNumber,
                                                                                  FileByte = null
                                                                              };
                                            RequesSendList[i] = new TransferInfo { SendDateTime = DateTime.Now, Transfer = transferModel };

                                            //将序号转换 加入请求
                                            RequestResList.Remove(item);
                                            lock (ConfirmResList)
                                            {
                                                // Kept here as requested but not yet confirmed. This
                                                // is what lets the completion count in
                                                // FileTransferManager reach FileSumLengh.
                                                ConfirmResList.Add(item);
                                            }
                                            break;

                                        }
                                        else if (RequesSendList[i] != null)
                                        {
                                            break;
                                        }

                                    }
                                }

                            }
                        }




                    }
                }
                catch (Exception)
                {
                    //遍历时线程中断
                }
            }
        }

        #endregion

        #region 启动发送服务
        /// <summary>
        /// 开始服务
        /// </summary>
        public void Start()
        {

            // A second call while the thread exists starts no new thread.
            if (m_RequeSendThread == null)
            {
                //启动发送线程
                m_RequeSendThread = new Thread(StartRequeSendThread);
                m_RequeSendThread.IsBackground = true;
                // The thread name ends with the current tick count.
                m_RequeSendThread.Name = "SendFile_" + Math.Round(DateTime.Now.Ticks * 1D);
                m_RequeSendThread.Start();
            }
        }

        /// <summary>
        /// 停止服务
        /// </summary>
        public void Stop()
        {

            if (m_RequeSendThread != null)
            {

                // Aborts the loop thread and clears the field, so a later Start creates a fresh
                // thread over the same lists.
                m_RequeSendThread.Abort();

                m_RequeSendThread = null;
            }


        }
        #endregion
    }
    /// <summary>
    /// 文件序号对象
    /// </summary>
    public class ResInfo
    {
        /// <summary>
        /// 文件序号
        /// </summary>
        public long FileNumber { get; set; }
        /// <summary>
        /// Set true by FileTransferManager when the packet arrives; the request loop skips
        /// confirmed entries.
        /// </summary>
        public bool IsConfirmed
        {
            get;
            set;
        }
    }

}

// Stand-in written for this project: replaces the CSharpWin UDP file-transfer library.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Threading;

namespace CSharpWin
{
    /// <summary>UDP文件发送端</summary>
    public class UdpSendFile : UdpFileBase
    {
        /// <summary>一个正在发送（或等待答复）的文件</summary>
        private class SendItem
        {
            public SendFileManager Manager;
            public IPEndPoint Remote;
            public bool Accepted;
            public volatile bool Stopped;
            public volatile int AckIndex = -1;
            public readonly AutoResetEvent AckEvent = new AutoResetEvent(false);

            public void Stop()
            {
                Stopped = true;
                AckEvent.Set();
            }
        }

        private readonly Dictionary<string, SendItem> _items = new Dictionary<string, SendItem>();

        public UdpSendFile(string remoteIP, int remotePort, int localPort)
            : base(localPort)
        {
            RemoteEP = new IPEndPoint(IPAddress.Parse(remoteIP), remotePort);
        }

        /// <summary>接收方地址，SendFile发往此处</summary>
        public IPEndPoint RemoteEP { get; set; }

        public event FileSendEventHandler FileSendAccept;
        public event FileSendEventHandler FileSendRefuse;
        public event FileSendEventHandler FileSendCancel;
        public event FileSendEventHandler FileSendComplete;
        public event FileSendBufferEventHandler FileSendBuffer;

        /// <summary>同一MD5的文件未在发送时才可发送</summary>
        public bool CanSend(SendFileManager sendFileManager)
        {
            lock (_items)
            {
                return !_items.ContainsKey(sendFileManager.MD5);
            }
        }

        /// <summary>向RemoteEP发送文件请求</summary>
        public void SendFile(SendFileManager sendFileManager, Image image)
        {
            SendItem item = new SendItem { Manager = sendFileManager, Remote = RemoteEP };
            lock (_items)
            {
                if (_items.ContainsKey(sendFileManager.MD5))
                {
                    return;
                }
                _items[sendFileManager.MD5] = item;
            }
            byte[] png = new byte[0];
            if (image != null)
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    image.Save(ms, ImageFormat.Png);
                    png = ms.ToArray();
                }
            }
            Send(FileMessage.Build(FileMessage.Offer, sendFileManager.MD5, w =>
            {
                w.Write(sendFileManager.Name);
                w.Write(sendFileManager.Length);
                w.Write(png.Length);
                w.Write(png);
            }), item.Remote);
        }

        /// <summary>取消发送</summary>
        public void CancelSend(string md5)
        {
            SendItem item = Take(md5);
            if (item != null)
            {
                Send(FileMessage.Build(FileMessage.SendCancel, md5), item.Remote);
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            lock (_items)
            {
                foreach (SendItem item in _items.Values)
                {
                    item.Stop();
                }
                _items.Clear();
            }
        }

        internal override void Handle(byte type, string md5, BinaryReader reader, IPEndPoint remote)
        {
            SendItem item;
            lock (_items)
            {
                _items.TryGetValue(md5, out item);
            }
            if (item == null)
            {
                return;
            }
            switch (type)
            {
                case FileMessage.Accept:
                    if (!item.Accepted)
                    {
                        item.Accepted = true;
                        OnEvent(FileSendAccept, item);
                        Thread thread = new Thread(() => SendPieces(item));
                        thread.IsBackground = true;
                        thread.Start();
                    }
                    break;
                case FileMessage.Ack:
                    int index = reader.ReadInt32();
                    if (index > item.AckIndex)
                    {
                        item.AckIndex = index;
                    }
                    item.AckEvent.Set();
                    break;
                case FileMessage.Refuse:
                    if (Take(md5) != null)
                    {
                        OnEvent(FileSendRefuse, item);
                    }
                    break;
                case FileMessage.ReceiveCancel:
                    if (Take(md5) != null)
                    {
                        OnEvent(FileSendCancel, item);
                    }
                    break;
            }
        }

        /// <summary>逐块发送，每块等待确认，超时重发</summary>
        private void SendPieces(SendItem item)
        {
            SendFileManager manager = item.Manager;
            int count = FileMessage.PieceCount(manager.Length);
            byte[] buffer = new byte[FileMessage.PieceSize];
            using (FileStream fs = new FileStream(manager.FileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                for (int index = 0; index < count; index++)
                {
                    int size = fs.Read(buffer, 0, buffer.Length);
                    byte[] packet = FileMessage.Build(FileMessage.Data, manager.MD5, w =>
                    {
                        w.Write(index);
                        w.Write(size);
                        w.Write(buffer, 0, size);
                    });
                    while (item.AckIndex < index)
                    {
                        if (item.Stopped || Disposed)
                        {
                            return;
                        }
                        Send(packet, item.Remote);
                        item.AckEvent.WaitOne(1000);
                    }
                    if (item.Stopped)
                    {
                        return;
                    }
                    if (FileSendBuffer != null)
                    {
                        FileSendBuffer(this, new FileSendBufferEventArgs(manager, size));
                    }
                }
            }
            if (Take(manager.MD5) != null)
            {
                OnEvent(FileSendComplete, item);
            }
        }

        /// <summary>移除并停止一个文件</summary>
        private SendItem Take(string md5)
        {
            SendItem item;
            lock (_items)
            {
                if (!_items.TryGetValue(md5, out item))
                {
                    return null;
                }
                _items.Remove(md5);
            }
            item.Stop();
            return item;
        }

        private void OnEvent(FileSendEventHandler handler, SendItem item)
        {
            if (handler != null)
            {
                handler(this, new FileSendEventArgs(item.Manager));
            }
        }
    }
}

// Stand-in written for this project: replaces the CSharpWin UDP file-transfer library.
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;

namespace CSharpWin
{
    /// <summary>UDP文件接收端</summary>
    public class UdpReceiveFile : UdpFileBase
    {
        private readonly Dictionary<string, RequestSendFileEventArgs> _offers = new Dictionary<string, RequestSendFileEventArgs>();
        private readonly Dictionary<string, ReceiveFileManager> _receiving = new Dictionary<string, ReceiveFileManager>();

        public UdpReceiveFile(int localPort)
            : base(localPort)
        {
        }

        public event RequestSendFileEventHandler RequestSendFile;
        public event FileReceiveBufferEventHandler FileReceiveBuffer;
        public event FileReceiveEventHandler FileReceiveComplete;
        public event FileReceiveEventHandler FileReceiveCancel;

        /// <summary>答复文件请求：e.Cancel为true时拒绝，否则接收到e.Path目录</summary>
        public void AcceptReceive(RequestSendFileEventArgs e)
        {
            string md5 = e.TraFransfersFileStart.MD5;
            lock (_receiving)
            {
                if (!_offers.Remove(md5))
                {
                    return;
                }
                if (!e.Cancel)
                {
                    string fullPath = Path.Combine(e.Path, e.TraFransfersFileStart.FileName);
                    _receiving[md5] = new ReceiveFileManager(md5, fullPath, e.TraFransfersFileStart.Length);
                }
            }
            Send(FileMessage.Build(e.Cancel ? FileMessage.Refuse : FileMessage.Accept, md5), e.RemoteIP);
        }

        /// <summary>取消接收</summary>
        public void CancelReceive(string md5, IPEndPoint remote)
        {
            lock (_receiving)
            {
                _offers.Remove(md5);
                Close(md5, true);
            }
            Send(FileMessage.Build(FileMessage.ReceiveCancel, md5), remote);
        }

        public override void Dispose()
        {
            base.Dispose();
            lock (_receiving)
            {
                foreach (string md5 in new List<string>(_receiving.Keys))
                {
                    Close(md5, true);
                }
                _offers.Clear();
            }
        }

        internal override void Handle(byte type, string md5, BinaryReader reader, IPEndPoint remote)
        {
            switch (type)
            {
                case FileMessage.Offer:
                    TraFransfersFileStart start = new TraFransfersFileStart { MD5 = md5, FileName = reader.ReadString(), Length = reader.ReadInt64() };
                    byte[] png = reader.ReadBytes(reader.ReadInt32());
                    if (png.Length > 0)
                    {
                        start.Image = Image.FromStream(new MemoryStream(png));
                    }
                    RequestSendFileEventArgs e = new RequestSendFileEventArgs(start, remote);
                    lock (_receiving)
                    {
                        _offers[md5] = e;
                    }
                    if (RequestSendFile != null)
                    {
                        RequestSendFile(this, e);
                    }
                    break;
                case FileMessage.Data:
                    ReceivePiece(md5, reader, remote);
                    break;
                case FileMessage.SendCancel:
                    bool wasOffer;
                    ReceiveFileManager manager;
                    lock (_receiving)
                    {
                        wasOffer = _offers.Remove(md5);
                        manager = Close(md5, true);
                    }
                    if ((wasOffer || manager != null) && FileReceiveCancel != null)
                    {
                        FileReceiveCancel(this, new FileReceiveEventArgs(manager, md5));
                    }
                    break;
            }
        }

        /// <summary>写入一块并确认；重复的块只再确认一次</summary>
        private void ReceivePiece(string md5, BinaryReader reader, IPEndPoint remote)
        {
            int index = reader.ReadInt32();
            byte[] data = reader.ReadBytes(reader.ReadInt32());
            ReceiveFileManager manager;
            bool written = false;
            bool complete = false;
            lock (_receiving)
            {
                if (_receiving.TryGetValue(md5, out manager) && index == manager.NextIndex)
                {
                    manager.Stream.Write(data, 0, data.Length);
                    manager.NextIndex++;
                    written = true;
                    if (manager.NextIndex == manager.PieceCount)
                    {
                        Close(md5, false);
                        complete = true;
                    }
                }
                else if (manager != null && index > manager.NextIndex)
                {
                    return;
                }
            }
            if (written && FileReceiveBuffer != null)
            {
                FileReceiveBuffer(this, new FileReceiveBufferEventArgs(manager, data.Length));
            }
            if (complete && FileReceiveComplete != null)
            {
                FileReceiveComplete(this, new FileReceiveEventArgs(manager, md5));
            }
            Send(FileMessage.Build(FileMessage.Ack, md5, w => w.Write(index)), remote);
        }

        /// <summary>关闭接收中的文件，取消时删除未完成的文件</summary>
        private ReceiveFileManager Close(string md5, bool delete)
        {
            ReceiveFileManager manager;
            if (!_receiving.TryGetValue(md5, out manager))
            {
                return null;
            }
            _receiving.Remove(md5);
            manager.Stream.Close();
            if (delete)
            {
                File.Delete(manager.FullPath);
            }
            return manager;
        }
    }
}

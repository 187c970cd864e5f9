// Stand-in written for this project: replaces the CSharpWin UDP file-transfer library.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace CSharpWin
{
    /// <summary>消息格式：类型字节 + MD5字符串 + 各字段（BinaryWriter）</summary>
    internal static class FileMessage
    {
        public const byte Offer = 1;          // 发送方请求：文件名、长度、PNG图标
        public const byte Accept = 2;         // 接收方同意
        public const byte Refuse = 3;         // 接收方拒绝
        public const byte Data = 4;           // 文件块：序号、长度、内容
        public const byte Ack = 5;            // 文件块确认：序号
        public const byte SendCancel = 6;     // 发送方取消
        public const byte ReceiveCancel = 7;  // 接收方取消

        /// <summary>每块字节数</summary>
        public const int PieceSize = 8192;

        /// <summary>块数（空文件也发送一个空块）</summary>
        public static int PieceCount(long length)
        {
            return length == 0 ? 1 : (int)((length + PieceSize - 1) / PieceSize);
        }

        /// <summary>生成消息</summary>
        public static byte[] Build(byte type, string md5, Action<BinaryWriter> body = null)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(type);
            w.Write(md5);
            if (body != null)
            {
                body(w);
            }
            return ms.ToArray();
        }
    }

    /// <summary>UDP收发基类：一个UdpClient和一个后台接收线程</summary>
    public abstract class UdpFileBase : IDisposable
    {
        private readonly int _localPort;
        private UdpClient _client;
        /// <summary>是否已关闭</summary>
        protected volatile bool Disposed;

        protected UdpFileBase(int localPort)
        {
            _localPort = localPort;
        }

        /// <summary>本地端口（Start之后有效）</summary>
        public int Port { get; private set; }

        /// <summary>绑定端口并开始接收</summary>
        public void Start()
        {
            _client = new UdpClient(new IPEndPoint(IPAddress.Any, _localPort));
            Port = ((IPEndPoint)_client.Client.LocalEndPoint).Port;
            Thread thread = new Thread(ReceiveLoop);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>关闭连接</summary>
        public virtual void Dispose()
        {
            Disposed = true;
            if (_client != null)
            {
                _client.Close();
            }
        }

        internal void Send(byte[] data, IPEndPoint remote)
        {
            try
            {
                _client.Send(data, data.Length, remote);
            }
            catch (ObjectDisposedException)
            {
            }
            catch (SocketException)
            {
            }
        }

        /// <summary>处理一条消息</summary>
        internal abstract void Handle(byte type, string md5, BinaryReader reader, IPEndPoint remote);

        private void ReceiveLoop()
        {
            while (!Disposed)
            {
                byte[] data;
                IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                try
                {
                    data = _client.Receive(ref remote);
                }
                catch (SocketException)
                {
                    continue;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                BinaryReader reader = new BinaryReader(new MemoryStream(data));
                Handle(reader.ReadByte(), reader.ReadString(), reader, remote);
            }
        }
    }
}

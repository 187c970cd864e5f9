// Stand-in written for this project: replaces the outside Software.Net library's UDP service
// (no registry serves it). A UdpClient bound to the given address and port, received on a background thread.
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Software.Net
{
    /// <summary>
    /// 网络服务状态
    /// </summary>
    public enum NetworkState
    {
        Start
    }
}

namespace Software.Net.Sockets
{
    public delegate void ReceiveEventHandler(byte[] message, IPEndPoint remote);

    public delegate void NetworkEventHandler(Software.Net.NetworkState state);

    /// <summary>
    /// UDP 收发服务
    /// </summary>
    public class UdpService
    {
        private readonly IPEndPoint bindPoint;
        private UdpClient client;

        public event ReceiveEventHandler ReceiveEventHendler;

        public event NetworkEventHandler NetworkEventHendler;

        public UdpService(IPAddress address, int port)
        {
            bindPoint = new IPEndPoint(address, port);
        }

        /// <summary>
        /// 本地绑定的地址、端口（Start 之后）
        /// </summary>
        public IPEndPoint LocalEndPoint
        {
            get { return (IPEndPoint)client.Client.LocalEndPoint; }
        }

        /// <summary>
        /// 绑定端口并在后台线程接收
        /// </summary>
        public void Start()
        {
            client = new UdpClient(bindPoint);
            Thread thread = new Thread(ReceiveLoop) { IsBackground = true, Name = "UdpService_" + bindPoint.Port };
            thread.Start();
            NetworkEventHendler?.Invoke(Software.Net.NetworkState.Start);
        }

        public void Send(byte[] buffer, IPEndPoint remote)
        {
            client.Send(buffer, buffer.Length, remote);
        }

        private void ReceiveLoop()
        {
            while (true)
            {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                byte[] message;
                try
                {
                    message = client.Receive(ref from);
                }
                catch (SocketException)
                {
                    continue;
                }
                ReceiveEventHendler?.Invoke(message, from);
            }
        }
    }
}

using System.Net;

namespace Solredex.CC.ChatWindow
{
    /// <summary>
    /// Groups the MD5, file path and sender endpoint of one transfer. Every value is stored exactly
    /// as passed, with no null checks, and all of them stay settable afterwards.
    /// </summary>
    internal class ControlTag
    {
        /// <summary>
        /// MD5值
        /// </summary>
        private string _md5;
        /// <summary>
        /// 文件名
        /// </summary>
        private string _fileName;
        /// <summary>
        /// IP、端口
        /// </summary>
        private IPEndPoint _remoteIP;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="md5"></param>
        /// <param name="fileName"></param>
        /// <param name="remoteIP"></param>
        public ControlTag(string md5, string fileName, IPEndPoint remoteIP)
        {
            _md5 = md5;
            _fileName = fileName;
            _remoteIP = remoteIP;
        }

        /// <summary>
        /// 文件MD5值
        /// </summary>
        public string MD5
        {
            get
            { return _md5; }
            set
            { _md5 = value; }
        }

        /// <summary>
        /// 文件完整路径
        /// </summary>
        public string FileName
        {
            get
            { return _fileName; }
            set
            { _fileName = value; }
        }

        /// <summary>
        /// 文件发送方IP、端口
        /// </summary>
        public IPEndPoint RemoteIP
        {
            // The endpoint is held by reference, so changes made to that object elsewhere also
            // show here.
            get
            { return _remoteIP; }
            set
            { _remoteIP = value; }
        }
    }
}

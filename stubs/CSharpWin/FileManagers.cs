// Stand-in written for this project: replaces the CSharpWin UDP file-transfer library.
using System;
using System.Drawing;
using System.IO;

namespace CSharpWin
{
    /// <summary>待发送的文件</summary>
    public class SendFileManager
    {
        /// <summary>构造函数，计算文件MD5</summary>
        public SendFileManager(string path)
        {
            FileName = path;
            Name = Path.GetFileName(path);
            Length = new FileInfo(path).Length;
            using (FileStream fs = File.OpenRead(path))
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                MD5 = BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>文件内容的MD5值</summary>
        public string MD5 { get; private set; }

        /// <summary>文件完整路径</summary>
        public string FileName { get; private set; }

        /// <summary>文件名</summary>
        public string Name { get; private set; }

        /// <summary>文件长度</summary>
        public long Length { get; private set; }
    }

    /// <summary>正在接收的文件</summary>
    public class ReceiveFileManager
    {
        internal ReceiveFileManager(string md5, string fullPath, long length)
        {
            MD5 = md5;
            FullPath = fullPath;
            PieceCount = FileMessage.PieceCount(length);
            Stream = new FileStream(fullPath, FileMode.Create, FileAccess.Write);
        }

        /// <summary>文件MD5值</summary>
        public string MD5 { get; private set; }

        internal readonly string FullPath;
        internal readonly int PieceCount;
        internal readonly FileStream Stream;
        internal int NextIndex;
    }

    /// <summary>发送方发来的文件信息</summary>
    public class TraFransfersFileStart
    {
        /// <summary>文件MD5值</summary>
        public string MD5 { get; internal set; }

        /// <summary>文件名</summary>
        public string FileName { get; internal set; }

        /// <summary>文件长度</summary>
        public long Length { get; internal set; }

        /// <summary>文件图标</summary>
        public Image Image { get; internal set; }
    }
}

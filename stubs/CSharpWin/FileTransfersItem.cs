// Stand-in written for this project: replaces the CSharpWin UDP file-transfer library.
using System.Windows.Forms;

namespace CSharpWin
{
    /// <summary>文件传输项样式</summary>
    public enum FileTransfersItemStyle
    {
        FileSendStyle,
        FileReceiveStyle
    }

    /// <summary>文件传输项（旧界面用）</summary>
    public class FileTransfersItem : Control
    {
        public FileTransfersItemStyle Style { get; set; }

        /// <summary>开始传输</summary>
        public void Start()
        {
        }
    }

    /// <summary>文件传输项容器（旧界面用）</summary>
    public class FileTansfersContainer : Control
    {
        public void RemoveItem(FileTransfersItem item)
        {
            Controls.Remove(item);
        }
    }
}

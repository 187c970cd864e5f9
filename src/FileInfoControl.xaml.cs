/*
 * Shows one file transfer as a row with icon, truncated name, sizes, speed and a progress bar, and
 * refreshes the live figures once a second. InsertFileShow fills the static parts from a transfer
 * model. Start greys out both save buttons, stamps the start time and arms the timer. Each tick
 * reads the public TransfersSize field, which other code updates, and pushes the speed, the
 * transferred size and the progress value onto the UI thread.
 */
using System;
using System.Windows;
using Solredex.CC.ChatModel;
using System.Windows.Media;
using Solredex.CC.DigitalHelper;
using Solredex.CC.MainModel;
using System.Threading;

namespace Solredex.CC.ChatWindow
{
    /// <summary>
    /// FileInfoControl.xaml 的交互逻辑
    /// </summary>
    public partial class FileInfoControl
    {
        /// <summary>
        /// Holds the transfer ID copied from the model in InsertFileShow.
        /// </summary>
        public string m_ID;
        //文件传输进度
        public double TransfersSize = 0;
        /// <summary>
        /// Reset by Start, so the speed is averaged over the time since Start, not since
        /// construction.
        /// </summary>
        private DateTime _startTime = DateTime.Now;
        private Timer _timer;
        internal Timer Timer
        {
            get
            {
                // Created lazily with a due time of -1, so it never fires until Start calls
                // Change. Timer callbacks run on a pool thread, so controls are only touched
                // through Dispatcher.BeginInvoke.
                return this._timer ??
                       (this._timer =
                        new Timer(delegate(object obj)
                                      {

                                          Dispatcher.BeginInvoke(new Action(delegate()
                                                                               {
                                                                                   this.txt_speed.Text = this.GetSpeedText();
                                                                                   this.txt_NowFileSize.Text = this.FormatBytes(this.TransfersSize);
                                                                                   this.progressBars.Value = this.TransfersSize;
                                                                               }));
                                      }, null, -1, (int)TimeSpan.FromSeconds(1).TotalMilliseconds));
            }
        }
        public FileInfoControl()
        {
            this.InitializeComponent();
        }
        /// <summary>
        /// 插入文件显示
        /// </summary>
        public void InsertFileShow(FileTransferModel fileModel)
        {
            try
            {
                m_ID = fileModel.ID;
                img_FileIco.Source = Solredex.CC.DigitalHelper.NativeMethods.IconToBitmapSource(Solredex.CC.DigitalHelper.NativeMethods.GetFileIcon(fileModel.FileSuffix));
                // Names longer than 15 characters are cut to their first 15 plus "...", e.g. a
                // 20-character name shows 15 characters; the tooltip keeps the full name.
                txt_FileName.Text = fileModel.FileName.Length > 15 ? String.Format("{0}...", fileModel.FileName.Substring(0, 15)) : fileModel.FileName;

                //显示文件名
                txt_FileName.ToolTip = fileModel.FileName;

                progressBars.Value = 0;//进度条
                // The maximum is the packet count of the transfer, not its byte length.
                progressBars.Maximum = fileModel.FileSumLengh;
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// 启动传输
        /// </summary>
        public void Start()
        {
            #region 修改按钮状态
            this.bnt_Save.IsEnabled = false;
            this.bnt_Save.Foreground = Brushes.Gray;
            this.bnt_Save.Cursor = System.Windows.Input.Cursors.Arrow;
            this.bnt_Saveto.IsEnabled = false;
            this.bnt_Saveto.Foreground = Brushes.Gray;
            this.bnt_Saveto.Cursor = System.Windows.Input.Cursors.Arrow;
            #endregion
            txt_FileSize.Text = FormatBytes(progressBars.Maximum);
            _startTime = DateTime.Now;
            this.Timer.Change(1000, 1000);
        }

        /// <summary>
        /// 文件传输速度
        /// </summary>
        private string GetSpeedText()
        {
            TimeSpan runSpan = DateTime.Now - _startTime;
            // Average rate since Start: e.g. 1,536,000 transferred after 10 seconds gives 153,600
            // per second, shown as "150.00 KB/s".
            double speed = TransfersSize / runSpan.TotalSeconds;
            return string.Format("{0}/s", FormatBytes(speed));
        }

       
        public string FormatBytes(double bytes, bool _compactFormat = true)
        {
            int unit = 0;

            // Divides by 1024 while the value is strictly above 1024, counting steps into Unit:
            // 1,536,000 becomes 1.46 after two steps, giving "1.46 MB"; exactly 1024 stays
            // "1024.00 B".
            while (bytes > 1024)
            {
                bytes /= 1024;
                unit += 1;
            }

            // The compact form keeps fixed-point decimals and a space; otherwise the value is
            // truncated to an integer with no space, as "1MB".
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
    }
}

/*
 * Runs a one-to-one chat window. It draws incoming messages and pages of stored history into rich
 * text boxes, sends typed messages through the shared network server, and saves each sent message
 * to a local message database. Peer file transfers use a UDP sender and a UDP receiver built in
 * the constructor, with a request/confirm handshake queued through AppStaticData.AddSendList. Each
 * transfer is one FileInfoControl row in spanel_filelist, keyed by the file's MD5 in m_ID, and the
 * start, progress and close handlers all find their row by that key. Transfer callbacks post their
 * UI work through Dispatcher.BeginInvoke. The side panel and the window width grow and shrink as
 * the history and file tabs are shown and hidden.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Solredex.CC.AppStaticHelper;
using Solredex.CC.ChatHelper;
using Solredex.CC.ChatModel;
using Solredex.CC.ChatService;
using Solredex.CC.FontCompleteContorl;
using Solredex.CC.MainModel;
using Solredex.CC.Protocol;
using Solredex.CC.WindowContorl;
using Point = System.Windows.Point;

namespace Solredex.CC.ChatWindow
{
    /// <summary>
    /// ChatToolWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ChatToolWindow : BaseWindow
    {
        /// <summary>
        /// 消息显示
        /// </summary>
       public IMRequest ShowMessage
        {
            // Setter-only property: assigning an IMRequest renders it. The work is posted to the
            // application dispatcher, so it can be assigned from any thread. The header line uses
            // the DataContext account's RealName, which is the chat partner, followed by the send
            // time as HH:mm:ss.
            set
            {

                Application.Current.Dispatcher.BeginInvoke(new Action(() => 
                {
                    Grid mesline = new Grid();
                    WrapPanel wp = new WrapPanel();
                    wp.Margin =new Thickness(3, 3, 3, 3);
                    wp.Orientation= Orientation.Horizontal;

                    TextBlock txt = new TextBlock()
                    {
                        FontSize=12,
                        FontStyle = FontStyles.Normal,
                        FontFamily = new FontFamily("宋体"),
                        Foreground = Brushes.Blue,
                        Text = (DataContext as AccountInfoModel).RealName + " " + value.SendDateTime.ToString("HH:mm:ss")
                    };
                    ChatWindowHelper.RtbDocumentBlocksAdd(this.rtf_ShowText, txt);
                 
                    
                    // The bytes are decoded with the Encoding carried in the request itself, so
                    // the sender's encoding (Unicode in bnt_Send_Click) decides how the text is
                    // read.
                    string mes = value.Encode.GetString(value.Message);
                    // The pattern has two alternatives. The first matches a run of characters that
                    // does not begin "<pic|". The second matches a "<pic|name/>" tag and captures
                    // the name, which is everything up to the first '/'. (?is) makes the match
                    // case-insensitive and lets runs cross newlines. Example: "hi<pic|a.png/>yo"
                    // gives three matches: "hi", a tag with group 1 "a.png", and "yo".
                    Regex regex = new Regex(@"(?is)(?:(?!<pic\|).)+|<pic\|\s*([^/]+)/>");
                    // Replace is used only to visit every match in order. The evaluator builds the
                    // controls as a side effect, and the returned string is discarded.
                    regex.Replace(mes, new MatchEvaluator((m) => 
                    {
                        // Group 1 is empty only when the text alternative matched, because the tag
                        // alternative needs at least one character there.
                        if (m.Groups[1].Value == string.Empty)
                        {
                             // The text segment takes the sender's font name, size, ARGB colour,
                             // bold, italic and underline. Bold and Normal are produced through
                             // the FontWeight type converter from their names.
                             TextBlock tbcontent = new TextBlock
                                     { 
                                FontSize=value.FontStyle.Size,
                                 FontFamily=new FontFamily(value.FontStyle.Name),
                                 Foreground=new SolidColorBrush(System.Windows.Media.Color.FromArgb(value.FontColor.A,value.FontColor.R,value.FontColor.G,value.FontColor.B)),
                                 FontWeight=value.FontStyle.Bold?(FontWeight)System.ComponentModel.TypeDescriptor.GetConverter(typeof(FontWeight)).ConvertFromString("Bold"):(FontWeight)System.ComponentModel.TypeDescriptor.GetConverter(typeof(FontWeight)).ConvertFromString("Normal"),
                                 FontStyle=value.FontStyle.Italic?FontStyles.Italic:FontStyles.Normal,
                                 TextDecorations=value.FontStyle.Underline?TextDecorations.Underline:null,
                                 Text =m.Groups[0].Value
                             };
                            wp.Children.Add(tbcontent);
                            return null;
                        }
                        // A picture tag becomes an ImageControl built from the captured name.
                        wp.Children.Add(new ImageControl(m.Groups[1].Value));
                        return null;
                    }));
              
                   // All segments share one horizontal WrapPanel inside a Grid, so a message
                   // becomes one block under its header line, and the view then scrolls to the
                   // newest content.
                   mesline.Children.Add(wp);
                   ChatWindowHelper.RtbDocumentBlocksAdd(this.rtf_ShowText, mesline);
                   rtf_ShowText.ScrollToEnd();
                }), null);

            }
        }
        #region DELEGATE
        /// <summary>
        /// Delegate type used to post WindowShakeAction to the dispatcher from the shake timer's
        /// thread.
        /// </summary>
        private delegate void DELEGATE_SHAKE();
        #endregion
        /// <summary>
        /// 字体控件
        /// </summary>
        private FontControl m_FontControl;
        /// <summary>
        /// 窗口信息
        /// </summary>
        private HwndSource _HwndSource;
        /// <summary>
        /// Created in ChatToolWindow_Loaded, so PageCalculate and bnt_Send_Click depend on the
        /// window having loaded.
        /// </summary>
        ChatMessagesDAL chatMesDal;
        /// <summary>
        /// History is read in pages of this many messages.
        /// </summary>
        int pageSize = 30; //每页显示的条数
        int totalPage; //总页数
        /// <summary>
        /// currentPage counts back from the newest page: 0 is the newest and totalPage - 1 is the
        /// oldest. The page box shows totalPage - currentPage, so with 4 pages, currentPage 0 is
        /// displayed as page 4.
        /// </summary>
        int currentPage; //当前页
        /// <summary>
        ///  窗口抖动定时器
        /// </summary>
        private System.Timers.Timer timer_Action;
        /// <summary>
        /// Counts the 50 ms shake ticks. It is reset to 0 when a shake finishes.
        /// </summary>
        private int ShakeCounter;

        /// <summary>
        /// 基于事件的异步操作定时器
        /// </summary>
        public DispatcherTimer m_EventShakeTimer;
        /// <summary>
        /// Hides txt_Prompt 3 seconds after Promp starts it.
        /// </summary>
        public DispatcherTimer m_PrompTimer;
        /// <summary>
        /// 文件管理器
        /// </summary>
        private FileTransferManager M_FileTransferManager;
        private CSharpWin.UdpSendFile udpSendFile;
        private CSharpWin.UdpReceiveFile udpReceiveFile;
        /// <summary>
        /// Outgoing files that passed CanSend and are waiting for the peer's confirmation.
        /// ConfirmReceiverFileInfo looks one up by MD5 and removes it once SendFile has been
        /// called.
        /// </summary>
        private List<CSharpWin.SendFileManager> sendFileManagerList = new List<CSharpWin.SendFileManager>();
        private Dictionary<string, CSharpWin.ReceiveFileManager> receiveFileManagerList;
        private CSharpWin.FileTansfersContainer fileTansfersContainer;
        public ChatToolWindow()
        {
            #region Initialize
            InitializeComponent();
            // The HwndSource exists only once the native window handle has been created, so the
            // Win32.WindowProc message hook is attached in SourceInitialized rather than in the
            // constructor.
            this.SourceInitialized += (sender, e) =>
            {
                _HwndSource = PresentationSource.FromVisual((Visual)sender) as HwndSource;
                _HwndSource.AddHook(Win32.WindowProc);
            };
            // Caps the window at the primary screen's working area, so maximizing does not go past
            // it.
            this.MaxWidth = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Width;
            this.MaxHeight = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height;
            bnt_Minimize.Click += new RoutedEventHandler(bnt_Minimize_Click);
            bnt_Maximize.Click += new RoutedEventHandler(bnt_Maximize_Click);
            this.Closing += new System.ComponentModel.CancelEventHandler(ChatToolWindow_Closing);
            this.Closed += new EventHandler(ChatToolWindow_Closed);
            bnt_Close.Click += new RoutedEventHandler(bnt_Close_Click);
            this.Loaded += new RoutedEventHandler(ChatToolWindow_Loaded);
            // Both fields are still null in a new window, so every window creates and starts its
            // own UDP sender and receiver. Closing the window disposes them.
            if (udpSendFile == null)
            {
                // The sender's RemoteEP is set later from the peer's reply in
                // ConfirmReceiverFileInfo. Its Port goes to the peer inside the transfer request
                // built in ShowFileTransmissionControl.
                udpSendFile = new CSharpWin.UdpSendFile("127.0.0.1", 0, 0);
                udpSendFile.FileSendBuffer += new CSharpWin.FileSendBufferEventHandler(udpSendFile_FileSendBuffer);
                udpSendFile.FileSendAccept += new CSharpWin.FileSendEventHandler(udpSendFile_FileSendAccept);
                udpSendFile.FileSendRefuse += new CSharpWin.FileSendEventHandler(udpSendFile_FileSendRefuse);
                udpSendFile.FileSendCancel += new CSharpWin.FileSendEventHandler(udpSendFile_FileSendCancel);
                udpSendFile.FileSendComplete += new CSharpWin.FileSendEventHandler(udpSendFile_FileSendComplete);
                udpSendFile.Start();

            }

            if (udpReceiveFile == null)
            {
                // The receiver's Port is what ReceiverFileInfo reports back to a sending peer.
                udpReceiveFile = new CSharpWin.UdpReceiveFile(0);
                udpReceiveFile.RequestSendFile += new CSharpWin.RequestSendFileEventHandler(udpReceiveFile_RequestSendFile);
                udpReceiveFile.FileReceiveBuffer += new CSharpWin.FileReceiveBufferEventHandler(udpReceiveFile_FileReceiveBuffer);
                udpReceiveFile.FileReceiveComplete += new CSharpWin.FileReceiveEventHandler(udpReceiveFile_FileReceiveComplete);
                udpReceiveFile.FileReceiveCancel += new CSharpWin.FileReceiveEventHandler(udpReceiveFile_FileReceiveCancel);

                udpReceiveFile.Start();
            }

           
            #endregion
        }

        /// <summary>
        /// Send progress: each buffer event adds e.Size bytes to the row whose m_ID equals the
        /// sender's MD5. The update is posted to the dispatcher because the row is a UI element.
        /// </summary>
        void udpSendFile_FileSendBuffer(object sender, CSharpWin.FileSendBufferEventArgs e)
        {
            if (e.SendFileManager != null)
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    SetProgressBar(e.SendFileManager.MD5, e.Size);
                }));
            }

        }

        /// <summary>
        /// 窗口加载事件
        /// </summary>
        void ChatToolWindow_Loaded(object sender, RoutedEventArgs e)
        {
            #region 初始定时器
            // The shake cooldown is set here. bnt_Shake_Click starts this 30-second timer, and its
            // single tick stops it, so further shakes are refused while it is enabled.
            m_EventShakeTimer = new DispatcherTimer();
            m_EventShakeTimer.Tick += ShakeTimer_OnTick;
            m_EventShakeTimer.Interval = TimeSpan.FromSeconds(30);
            m_PrompTimer = new DispatcherTimer();
            m_PrompTimer.Tick += new EventHandler(m_PrompTimer_Tick);
            m_PrompTimer.Interval = TimeSpan.FromSeconds(3);
            #endregion
            // The database file is msg.db inside the folder stored under the "DataBasePath"
            // application property.
            chatMesDal = new ChatMessagesDAL(System.Windows.Application.Current.Properties["DataBasePath"] + "\\msg.db");
            rtf_EditText.Document.LineHeight = 1;
            rtf_ShowText.Document.LineHeight = 1;
            // Starts the editor with no blocks. bnt_Send_Click treats zero blocks with blank text
            // as "nothing to send".
            rtf_EditText.Document.Blocks.Clear();
            rtf_ShowText.SetMenuItem(1);
            rtf_EditText.SetMenuItem(2);
            #region 初始化ICON
            // The logo resource is saved into a memory stream, and that stream becomes the window
            // icon.
            MemoryStream sm = new MemoryStream();
            AppResource.Properties.Resources.Logo.Save(sm);
            DigitalHelper.ImageConvert.SetWindowIcon(this, sm);
            #endregion
            #region 初始化字体样式
            // The font panel edits rtf_EditText directly. bnt_Send_Click later reads its
            // isUnderscore flag together with the editor's weight, style, family, size and
            // foreground.
            m_FontControl = new FontControl(rtf_EditText);
            sp_Font.Children.Add(m_FontControl);
            rtf_EditText.Focus();
            #endregion


        }

        #region 文件传出

        /// <summary>
        /// 文件请求传入
        /// </summary>
        void udpReceiveFile_RequestSendFile(object sender, CSharpWin.RequestSendFileEventArgs e)
        {
            // Builds a receive row for the peer's request. m_ID holds the file's MD5, and Tag
            // holds the file name, which CloseFileList uses in its chat message. The progress
            // maximum is the file length. Save, Save As and Cancel all carry the request args in
            // their Tag so their handlers can answer the same request.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                FileInfoControl fci = new FileInfoControl();
                fci.HorizontalAlignment = HorizontalAlignment.Center;
                // 添加MD5到FileInfoControl中
                fci.m_ID = e.TraFransfersFileStart.MD5;
                // 添加文件名到FileInfoControl中
                fci.Tag = e.TraFransfersFileStart.FileName;


                #region 填充FileInfoControl中的FileTransfersItem
                fci.img_FileIco.Source = DigitalHelper.ImageConvert.BitmapToImageSource(e.TraFransfersFileStart.Image);
                fci.txt_FileName.Text = e.TraFransfersFileStart.FileName;
                fci.txt_FileName.ToolTip = e.TraFransfersFileStart.FileName;
                fci.progressBars.Value = 0;
                fci.progressBars.Maximum = e.TraFransfersFileStart.Length;
                #endregion

                #region 绑定另存为事件
                fci.bnt_Save.Visibility = System.Windows.Visibility.Visible;
                // 绑定保存事件
                fci.bnt_Save.Click += new RoutedEventHandler(bnt_Save_Click);
                fci.bnt_Save.Tag = e;

                fci.bnt_Saveto.Visibility = System.Windows.Visibility.Visible;
                // 绑定另存为事件
                fci.bnt_Saveto.Click += new RoutedEventHandler(bnt_Saveto_Click);
                fci.bnt_Saveto.Tag = e;
                #endregion

                #region 绑定取消接受事件
                // Before acceptance, Cancel refuses the request. bnt_Save_Click and
                // bnt_Saveto_Click swap this handler for bnt_CancelReceive_Click once the transfer
                // is accepted.
                fci.bnt_Canceled.Click += new RoutedEventHandler(bnt_Refuse_Click);
                fci.bnt_Canceled.Tag = e;
                #endregion

                // 添加子项到FileTransfersControl.列表
                this.spanel_filelist.Children.Add(fci);
                // Opens the file tab if it is hidden, widening the window when the history tab is
                // also hidden.
                FileRecord();
            }), null);

        }

        /// <summary>
        /// 保存文件事件
        /// </summary>
        void fileTransfersItem_Save_Click(object sender, EventArgs e)
        {
            #region 绑定事件
            CSharpWin.FileTransfersItem fti = sender as CSharpWin.FileTransfersItem;
            CSharpWin.RequestSendFileEventArgs rsf = (fti.Tag as CSharpWin.RequestSendFileEventArgs);
            // Files accepted here land in the process's current directory. The Tag is then
            // replaced with a ControlTag carrying the MD5, file name and remote IP.
            rsf.Path = Environment.CurrentDirectory;
            InserChatMessage(string.Format("{0} {1}", "同意接收文件", rsf.TraFransfersFileStart.FileName));
            // 为Tag添加信息，已备之后的使用
            fti.Tag = new ControlTag(rsf.TraFransfersFileStart.MD5, rsf.TraFransfersFileStart.FileName, rsf.RemoteIP);
            fti.Style = CSharpWin.FileTransfersItemStyle.FileReceiveStyle;
            fti.Start();
            udpReceiveFile.AcceptReceive(rsf);
            #endregion

        }

        /// <summary>
        /// 提示信息定时器
        /// </summary>
        private void m_PrompTimer_Tick(object sender, EventArgs e)
        {
            // Hides the prompt and stops the timer, so the timer fires once per prompt.
            txt_Prompt.Visibility = System.Windows.Visibility.Collapsed;
            m_PrompTimer.Stop();
        }

        /// <summary>
        /// 窗口信息框
        /// </summary>
        private void Promp(string txt)
        {
            txt_Prompt.Text = txt;
            txt_Prompt.Visibility = System.Windows.Visibility.Visible;
            // A running timer is not restarted, so a second prompt shares the remaining time.
            // Example: a prompt at 0 s and another at 2 s are both hidden at 3 s.
            if (!m_PrompTimer.IsEnabled)
            {
                m_PrompTimer.Start();
            }
        }

        /// <summary>
        /// 传入文件信息取消事件
        /// </summary>
        void udpReceiveFile_FileReceiveCancel(object sender, CSharpWin.FileReceiveEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                string guid = string.Empty;
                // The key is the manager's MD5 when a ReceiveFileManager exists. Otherwise it is
                // e.Tag's text, which is expected to equal a row's m_ID.
                if (e.ReceiveFileManager != null)
                {
                    guid = e.ReceiveFileManager.MD5;
                }
                else
                {
                    guid = e.Tag.ToString();
                }
                CloseFileList(guid, "对方取消发送文件", true);

            }), null);
        }


        #endregion

        private void bnt_MessageRecord_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the history tab. Opening sets the panel to 360 wide, jumps to the newest
            // page and adds 120 to the window width if the file tab is already showing, or 210
            // otherwise. Closing subtracts the same amount in the matching case, so repeated
            // toggles leave the width unchanged.
            if (tabItem_mes.Visibility == System.Windows.Visibility.Collapsed)
            {
                this.tabControl_mes.Width = 360;
                currentPage = 0;
                PageCalculate();
                grid_guanggao.Visibility = System.Windows.Visibility.Collapsed;
                tabControl_mes.Visibility = System.Windows.Visibility.Visible;
                tabItem_mes.Visibility = System.Windows.Visibility.Visible;
                tabControl_mes.SelectedItem = tabItem_mes;
                if (tabItem_filelist.Visibility == System.Windows.Visibility.Visible)
                {
                    this.Width = this.Width + 120;
                }
                else
                {
                    this.Width = this.Width + 210;
                }
                ric_meslist.ScrollToEnd();
            }
            else
            {
                // With the file tab still open, the panel stays visible at 300 wide and switches
                // to the file tab. Otherwise the whole panel is hidden and the grid_guanggao area
                // comes back.
                if (tabItem_filelist.Visibility == System.Windows.Visibility.Visible)
                {

                    this.tabControl_mes.Width = 300;
                    this.tabItem_mes.Visibility = System.Windows.Visibility.Collapsed;
                    tabControl_mes.SelectedItem = tabItem_filelist;
                    this.Width = this.Width - 120;

                }
                else
                {
                    grid_guanggao.Visibility = System.Windows.Visibility.Visible;
                    tabControl_mes.Visibility = System.Windows.Visibility.Collapsed;
                    tabItem_mes.Visibility = System.Windows.Visibility.Collapsed;
                    this.Width = this.Width - 210;
                }
            }
        }
        /// <summary>
        /// Loads page currentPage of the conversation with the DataContext account. SunCount on the
        /// first row is the total message count, and the page count is its ceiling division by
        /// pageSize. Example: 61 messages with 30 per page gives 61 / 30 = 2, plus 1 for the
        /// remainder, so 3 pages. When the page is empty, nothing on screen changes, including the
        /// buttons and the old text.
        /// </summary>
        private void PageCalculate()
        {
            AccountInfoModel model = DataContext as AccountInfoModel;
            List<ChatMessageModel> list = chatMesDal.GetMesCountPage(currentPage, pageSize, model.UserIdentity);
            if (list.Count > 0)
            {
                totalPage = list[0].SunCount % pageSize == 0 ? list[0].SunCount / pageSize : list[0].SunCount / pageSize + 1;
                // Reverses the order the DAL returned before the messages are rendered top to
                // bottom.
                list.Reverse();
                this.textBox_goto.Text = DigitalHelper.DigitalConvert.ToString(totalPage - currentPage, "");
                this.txt_pageindex.Text = string.Format("页/{0}页 ", totalPage);
                this.button_first.IsEnabled = true;
                this.button_prev.IsEnabled = true;
                this.button_next.IsEnabled = true;
                this.button_end.IsEnabled = true;
                // On the newest page (0), Next and End are disabled. On the oldest page, First and
                // Prev are disabled. With a single page, both checks hold and all four buttons end
                // up disabled.
                if (currentPage <= 0)
                {
                    this.button_next.IsEnabled = false;
                    this.button_end.IsEnabled = false;
                }
                if (currentPage >= totalPage - 1)
                {
                    this.button_first.IsEnabled = false;
                    this.button_prev.IsEnabled = false;
                }
                ric_meslist.Document.Blocks.Clear();
                foreach (ChatMessageModel item in list)
                {

                    // Each stored row is a serialized IMRequest, the same bytes bnt_Send_Click
                    // writes. It is deserialized from offset 0.
                    MemoryStream ms = new MemoryStream(item.Message);
                    IMRequest imRequest = new IMRequest(0, 0, 0);
                    imRequest.Deserialize(ms, 0);
                    // CurrentUserInfo is shared application state and is read under its lock. The
                    // header shows the current user's name when they sent the message, otherwise
                    // the partner's name.
                    lock (AppStaticData.CurrentUserInfo)
                    {
                        string strName = AppStaticData.CurrentUserInfo.UserIdentity == imRequest.SendUserIdentity ? AppStaticData.CurrentUserInfo.RealName : model.RealName;
                        TextBlock idProperty = new TextBlock()
                        {
                            IsEnabled = false,
                            FontSize = 12,
                            FontStyle = FontStyles.Normal,
                            FontFamily = new FontFamily("宋体"),
                            Foreground = Brushes.Blue,
                            Text = strName + " " + imRequest.SendDateTime.ToString("HH:mm:ss")
                        };
                        ChatWindowHelper.RtbDocumentBlocksAdd(ric_meslist, idProperty);
                    }

                    // The whole decoded body goes into one wrapping TextBlock with the sender's
                    // styling. ShowMessage's picture-tag split is not applied here.
                    TextBlock textProperty = new TextBlock()
                    {
                        IsEnabled = false,
                        FontSize = imRequest.FontStyle.Size,
                        FontFamily = new FontFamily(imRequest.FontStyle.Name),
                        Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(imRequest.FontColor.A, imRequest.FontColor.R, imRequest.FontColor.G, imRequest.FontColor.B)),
                        FontWeight = imRequest.FontStyle.Bold ? (FontWeight)System.ComponentModel.TypeDescriptor.GetConverter(typeof(FontWeight)).ConvertFromString("Bold") : (FontWeight)System.ComponentModel.TypeDescriptor.GetConverter(typeof(FontWeight)).ConvertFromString("Normal"),
                        FontStyle = imRequest.FontStyle.Italic ? FontStyles.Italic : FontStyles.Normal,
                        TextDecorations = imRequest.FontStyle.Underline ? TextDecorations.Underline : null,
                        Text = imRequest.Encode.GetString(imRequest.Message),
                        TextWrapping=TextWrapping.Wrap
                    };

                    ChatWindowHelper.RtbDocumentBlocksAdd(ric_meslist, textProperty);

                }
                ric_meslist.ScrollToEnd();
            }
        }

        /// <summary>
        /// One handler serves all four paging buttons and dispatches on the button's Name. First
        /// jumps to the oldest page, Prev moves one page older (+1), Next moves one page newer
        /// (-1), and End returns to page 0. Example: with 3 pages, First sets currentPage to 2.
        /// </summary>
        private void button_prev_Click(object sender, RoutedEventArgs e)
        {
            switch (((Button)sender).Name)
            {
                case "button_first":
                    currentPage = totalPage - 1;
                    break;

                case "button_prev":
                    currentPage = (currentPage < totalPage) ? currentPage + 1 : currentPage;
                    break;
                case "button_next":
                    currentPage = (currentPage > 0) ? currentPage - 1 : currentPage;
                    break;
                case "button_end":
                    currentPage = 0;
                    break;
            }
            PageCalculate();
        }
        /// <summary>
        /// Converts the displayed page number N back to currentPage = totalPage - N. Example: with
        /// 3 pages, typing 1 gives currentPage 2, the oldest page. Negative numbers and numbers
        /// above totalPage are ignored.
        /// </summary>
        private void bnt_Jump_Click(object sender, RoutedEventArgs e)
        {
            int pageindex = DigitalHelper.DigitalConvert.ToInt(textBox_goto.Text.Trim(), 0);
            if (pageindex < 0 || pageindex - 1 > totalPage - 1)
            {
                return;
            }
            currentPage = totalPage - pageindex;
            PageCalculate();
        }

        /// <summary>
        /// Shows the chosen date in a message box whenever the picker has a value.
        /// </summary>
        private void datepick_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (datepick.SelectedDate.HasValue)
            {
                System.Windows.MessageBox.Show(datepick.SelectedDate.Value.ToString());
            }
        }
        /// <summary>
        /// 取消发送文件
        /// </summary>
        void udpSendFile_FileSendCancel(object sender, CSharpWin.FileSendEventArgs e)
        {
            // Cancel, complete and refuse notifications without a SendFileManager are ignored,
            // because the row can only be found through its MD5.
            if (e.SendFileManager != null)
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    CloseFileList(e.SendFileManager.MD5, "对方取消接收文件", true);

                }), null);
            }
        }

        /// <summary>
        /// 发送文件成功事件
        /// </summary>
        void udpSendFile_FileSendComplete(object sender, CSharpWin.FileSendEventArgs e)
        {
            if (e.SendFileManager != null)
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    CloseFileList(e.SendFileManager.MD5, "发送文件完成", true);

                }), null);
            }
        }

        /// <summary>
        /// 关闭按钮事件
        /// </summary>
        void bnt_Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }


        #region 窗口关闭

        /// <summary>
        /// 关闭事件
        /// </summary>
        void ChatToolWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Confirmation is asked only while transfer rows exist. Answering OK lets the close go
            // ahead, and anything else cancels it.
            if (spanel_filelist.Children.Count > 0)
            {
                if (System.Windows.MessageBox.Show("正在传输文件，如果关闭聊天窗口将停止文件传输，\n\n\n是否要关闭聊天窗口。", "警告",
                    System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Exclamation) == System.Windows.MessageBoxResult.OK)
                {
                    e.Cancel = false;
                }
                else
                {
                    e.Cancel = true;
                }
            }

        }

        /// <summary>
        /// 窗口关闭事件
        /// </summary>
        void ChatToolWindow_Closed(object sender, EventArgs e)
        {
            // Pending transfers are cancelled first, while the UDP objects still exist, and the
            // sender and receiver are disposed only after that.
            CloseChatWin();
            if (udpSendFile != null)
            {
                udpSendFile.Dispose();
            }

            if (udpReceiveFile != null)
            {
                udpReceiveFile.Dispose();
            }
        }
        /// <summary>
        /// 关闭聊天窗口
        /// </summary>
        void CloseChatWin()
        {
            try
            {
                // Iterates over a copy because each simulated Cancel click removes its row from
                // spanel_filelist.Children, which would break iteration over the live collection.
                // The raised Click runs whichever handler the row currently has: refuse, cancel
                // receive or cancel send. Each row then blocks the UI thread for one second.
                foreach (var item in spanel_filelist.Children.Cast<object>().ToList())
                {
                    if (item is FileInfoControl)
                    {
                        FileInfoControl fic = (FileInfoControl)item;
                        fic.bnt_Canceled.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, fic.bnt_Canceled));
                        System.Threading.Thread.Sleep(1000);
                    }
                }
            }
            catch (System.Exception)
            {

            }

            // Any exception above is swallowed, so the account model always loses its ChatWindow
            // reference here.
            var model = this.DataContext as AccountInfoModel;
            model.ChatWindow = null;
        }
        #endregion

        #region 窗口按钮事件

        void bnt_Maximize_Click(object sender, RoutedEventArgs e)
        {

            // Toggles between maximized and normal. The maximized size is bounded by the MaxWidth
            // and MaxHeight set in the constructor.
            if (this.WindowState == System.Windows.WindowState.Maximized)
            {
                this.WindowState = System.Windows.WindowState.Normal;
            }
            else
            {
                this.WindowState = System.Windows.WindowState.Maximized;
            }

        }

        void bnt_Minimize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = System.Windows.WindowState.Minimized;
        }
        /// <summary>
        /// Filters keys so the page box accepts numbers only.
        /// </summary>
        void textBox_goto_KeyDown(object sender, KeyEventArgs e)
        {
            DigitalHelper.BasicControlsValidation.TextBoxValidationNumber(sender, e);
        }

        /// <summary>
        /// Paste is blocked so text cannot get past the key filter.
        /// </summary>
        void textBox_goto_Pasting(object sender, System.Windows.DataObjectPastingEventArgs e)
        {
            e.CancelCommand();
        }

        /// <summary>
        /// Receive progress posts the chunk size to the row with the manager's MD5. There is no
        /// null check here, unlike the send side.
        /// </summary>
        void udpReceiveFile_FileReceiveBuffer(object sender, CSharpWin.FileReceiveBufferEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                SetProgressBar(e.ReceiveFileManager.MD5, e.Size);
            }), null);
        }

        #endregion
        #region 文件传进

        /// <summary>
        /// 打开文件接收功能
        /// </summary>
        public void Start(string id)
        {
            // Starts the first row whose m_ID matches id. Any exception is swallowed, and an
            // unknown id does nothing.
            try
            {
                foreach (var item in spanel_filelist.Children)
                {

                    if (item is FileInfoControl)
                    {
                        {
                            FileInfoControl i = (FileInfoControl)item;
                            if (i.m_ID == id)
                            {
                                i.Start();
                                break;
                            }

                        }
                    }

                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// 设置进度条
        /// </summary>
        /// <param name="id"></param>
        /// <param name="Size"></param>
        public void SetProgressBar(string id, int Size)
        {
            // Adds Size to the matching row's TransfersSize, so totals build up chunk by chunk.
            // Example: two 4096-byte chunks bring it to 8192. Only the first row with a matching
            // id is updated.
            try
            {
                foreach (var item in spanel_filelist.Children)
                {


                    if (item is FileInfoControl)
                    {

                        FileInfoControl i = (FileInfoControl)item;
                        if (i.m_ID == id)
                        {
                            i.TransfersSize = i.TransfersSize + Size;
                            break;
                        }
                    }

                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// 文件接收成功事件
        /// </summary>
        void udpReceiveFile_FileReceiveComplete(object sender, CSharpWin.FileReceiveEventArgs e)
        {
            // A completed receive closes its row by MD5 and posts the completion message to the
            // chat view.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                CloseFileList(e.ReceiveFileManager.MD5, "接收文件完成", true);
            }), null);
        }

        #endregion
        #region  窗口抖动
        /// <summary>
        /// Optionally appends the request's text to the chat view, restores the window from
        /// minimized, then starts a new 50 ms System.Timers timer that drives the shake.
        /// </summary>
        public void WindowShake(IMRequest imRequest)
        {
            try
            {
                if (imRequest != null)
                {
                    TextBlock idProperty = new TextBlock()
                    {
                        Text = imRequest.Encode.GetString(imRequest.Message)
                    };
                    ChatWindowHelper.RtbDocumentBlocksAdd(this.rtf_ShowText, idProperty);
                    rtf_ShowText.ScrollToEnd();
                }
                this.WindowState = System.Windows.WindowState.Normal;
                timer_Action = new System.Timers.Timer();
                timer_Action.Interval = 50;
                timer_Action.Elapsed += new System.Timers.ElapsedEventHandler(timer_Action_Elapsed);
                timer_Action.Start();

            }
            catch (System.Exception)
            {
            }
        }
        /// <summary>
        /// 窗口抖动定时器
        /// </summary>
        void timer_Action_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {

            // System.Timers ticks run off the UI thread, so each move is posted to the dispatcher
            // at Background priority. Counts 0 to 5 each post a move, six in all over roughly 300
            // ms. The seventh tick resets the counter and stops and disposes the timer that raised
            // it.
            if (ShakeCounter <= 5)
            {
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new DELEGATE_SHAKE(WindowShakeAction));
                ShakeCounter++;
            }
            else
            {
                ShakeCounter = 0;
                ((System.Timers.Timer)sender).Stop();
                ((System.Timers.Timer)sender).Dispose();
            }
        }

        /// <summary>
        /// 窗口抖动事件
        /// </summary>
        private void WindowShakeAction()
        {

            // Records the current position, offsets the window by 0 to 19 pixels on each axis, and
            // then puts it back at the recorded position.
            int iIni_location_Left = DigitalHelper.DigitalConvert.ToInt(this.Left, 0);
            int iIni_location_Top = DigitalHelper.DigitalConvert.ToInt(this.Top, 0);

            Random random = new Random();
            this.Left = iIni_location_Left + random.Next(20);
            this.Top = iIni_location_Top + random.Next(20);
            this.Left = iIni_location_Left;
            this.Top = iIni_location_Top;
        }
        #endregion


        /// <summary>
        /// 圆形进度条子项关闭
        /// </summary>
        /// <param name="item"></param>
        /// <param name="PromptMessage"></param>
        /// <param name="isSendiMRequest"></param>
        public void CloseFileList(CSharpWin.FileTransfersItem item, string PromptMessage, bool isSendiMRequest = false)
        {
            // Removes a FileTransfersItem from fileTansfersContainer and disposes it on the
            // dispatcher, then posts the message followed by the item's Text. A null item does
            // nothing.
            if (item != null)
            {
                this.Dispatcher.BeginInvoke(new Action<CSharpWin.FileTransfersItem>((it) =>
                {
                    fileTansfersContainer.RemoveItem(it);
                    it.Dispose();
                    InserChatMessage(string.Format("{0} {1}", PromptMessage, (it).Text));
                }), item);

            }


        }

        /// <summary>
        /// 文件进度条子项关闭
        /// </summary>
        /// <param name="ID"></param>
        /// <param name="PromptMessage"></param>
        /// <param name="isSendiMRequest"></param>
        public void CloseFileList(string ID, string PromptMessage, bool isSendiMRequest = false)
        {
            // Removes the first row whose m_ID equals ID and posts PromptMessage followed by the
            // file name kept in the row's Tag. The break is required because removing a child
            // during the foreach would fail on the next step. FileRecordClose then collapses the
            // file tab if no rows remain.
            try
            {
                foreach (var item in spanel_filelist.Children)
                {
                    if (item is FileInfoControl)
                    {

                        FileInfoControl fic = (FileInfoControl)item;
                        if (fic.m_ID == ID)
                        {
                            spanel_filelist.Children.Remove(fic);
                            InserChatMessage(string.Format("{0} {1}", PromptMessage, DigitalHelper.DigitalConvert.ToString(fic.Tag, "")));
                            FileRecordClose();
                            break;
                        }

                    }


                }
            }
            catch (System.Exception)
            {

            }
        }


        #region 消息记录
        /// <summary>
        /// 显示消息
        /// </summary>
        /// <param name="message"></param>
        public void InserChatMessage(string message)
        {
            // Appends a plain line to the chat view and scrolls to it. Transfer callbacks reach it
            // through Dispatcher.BeginInvoke, because it touches UI elements.
            try
            {
                TextBlock idProperty = new TextBlock()
                {
                    Text = message
                };
                ChatWindowHelper.RtbDocumentBlocksAdd(this.rtf_ShowText, idProperty);
                rtf_ShowText.ScrollToEnd();
            }
            catch (System.Exception)
            {

            }
        }
        #endregion
        #region 私有方法
        #region 表框按钮事件
        #region 表情事件
        /// <summary>
        /// 字体按钮事件
        /// </summary>
        private void bnt_Font_Click(object sender, RoutedEventArgs e)
        {
            // Shows or hides the font panel added in ChatToolWindow_Loaded.
            if (sp_Font.Visibility == System.Windows.Visibility.Collapsed)
            {

                this.sp_Font.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                this.sp_Font.Visibility = System.Windows.Visibility.Collapsed;
            }
        }
        /// <summary>
        /// 表情
        /// </summary>
        private void bnt_Expression_Click(object sender, RoutedEventArgs e)
        {
            // Opens the one expression window held in AppStaticData and brings it to the front.
            Window win = AppStaticData.m_ChatExpression;
            win.Show();
            win.Activate();
        }
        #endregion

        #region 窗口抖动
        /// <summary>
        /// The single tick ends the 30-second shake cooldown.
        /// </summary>
        private void ShakeTimer_OnTick(object sender, EventArgs e)
        {
            m_EventShakeTimer.Stop();
        }
        /// <summary>
        /// 窗口抖动按钮
        /// </summary>
        private void bnt_Shake_Click(object sender, RoutedEventArgs e)
        {

            try
            {
                // While the cooldown timer runs, a prompt is shown instead of sending another
                // shake.
                if (m_EventShakeTimer.IsEnabled)
                {
                    Promp("我累了，您先抖会！");
                    return;
                }
                AccountInfoModel model = this.DataContext as AccountInfoModel;
                // Shakes are refused when the partner's ActiveState is -1, OffLine or Hidden.
                if (model.ActiveState == -1 || model.ActiveState == Protocols.ActiveStates.OffLine || model.ActiveState == Protocols.ActiveStates.Hidden)
                {
                    Promp("用户不在线或隐身，您不能发送窗口抖动");
                    return;
                }
                // The request is sent with code 56 and a text built from the current user's name,
                // read under the CurrentUserInfo lock.
                lock (AppStaticData.CurrentUserInfo)
                {
                    SendTransfer.SendiMRequestInfo(56, model, string.Format("{0}给您发送了抖动窗口", AppStaticData.CurrentUserInfo.RealName), AppStaticData.NetWorkServer);
                }
                // Starts the cooldown, records the shake in the local view, and shakes this window
                // too. The null request adds no extra line.
                m_EventShakeTimer.Start();
                InserChatMessage(string.Format("您对{0}发送了抖动窗口", model.RealName));
                WindowShake(null);
            }
            catch (System.Exception)
            {
            }

        }
        #endregion

        #region 发送图片
        /// <summary>
        /// 选择图片按钮
        /// </summary>
        private void bnt_SelectImg_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
                openFileDialog.Title = "选择图片";
                openFileDialog.Filter = "图片文件(*.jpg,*.png,*.gif,*.bmp)|*.jpg;*.png;*.gif;*.bmp";
                openFileDialog.FilterIndex = 0;
                openFileDialog.RestoreDirectory = true;
                openFileDialog.Multiselect = false;
                // ShowDialog returns a nullable bool, and only an explicit true goes on. The limit
                // is 5 * 1024 * 1024 = 5,242,880 bytes. Larger images get a prompt instead of
                // being inserted into the editor.
                if (openFileDialog.ShowDialog().Value)
                {
                    FileInfo fileInfo = new FileInfo(openFileDialog.FileName);
                    long fileSendSize = 5 * 1024 * 1024;
                    if (fileInfo.Length > fileSendSize)
                    {
                        Promp("图片文件大小超过5M，请选择传送文件方式发送！");
                        return;
                    }
                    ChatWindowHelper.SelectImageInRichTextBox(this.rtf_EditText, fileInfo);
                }
            }
            catch (System.Exception)
            {
            }
        }
        #endregion
        #region 文件发送

        private void bnt_SendFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Multiple selection is on, and every chosen path goes through the same send path
                // as a drop.
                using (System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog())
                {
                    openFileDialog.Filter = "所有文件(*.*)|*.*";
                    openFileDialog.FilterIndex = 0;
                    openFileDialog.RestoreDirectory = true;
                    openFileDialog.Multiselect = true;
                    if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        ShowFileTransmissionControl(openFileDialog.FileNames.ToList());

                    }
                }

            }
            catch (System.Exception)
            {
            }
        }
        /// <summary>
        /// Refuses an incoming file. The request args get Cancel = true and are passed to
        /// AcceptReceive, the same call that accepts, and then the row is removed.
        /// </summary>
        public void bnt_Refuse_Click(object sender, System.EventArgs e)
        {
            Button fti = (Button)sender;
            CSharpWin.RequestSendFileEventArgs rs = fti.Tag as CSharpWin.RequestSendFileEventArgs;
            rs.Cancel = true;
            udpReceiveFile.AcceptReceive(rs);

            CloseFileList(rs.TraFransfersFileStart.MD5, "拒绝接收文件", true);

        }

        /// <summary>
        /// Wired in place of refuse once a file has been accepted. It cancels the receive by MD5
        /// and remote IP, then removes the row.
        /// </summary>
        public void bnt_CancelReceive_Click(object sender, System.EventArgs e)
        {
            Button fti = (Button)sender;
            CSharpWin.RequestSendFileEventArgs rs = fti.Tag as CSharpWin.RequestSendFileEventArgs;
            udpReceiveFile.CancelReceive(rs.TraFransfersFileStart.MD5, rs.RemoteIP);
            CloseFileList(rs.TraFransfersFileStart.MD5, "取消接收文件", true);
        }
        #endregion

        #region 截图上传
        /// <summary>
        /// 截图事件
        /// </summary>
        private void bnt_Screenshot_Click(object sender, RoutedEventArgs e)
        {
            // Takes a screenshot into the editor through ChatWindowHelper.
            ChatWindowHelper.ScreenshotInRichTextBox(this.rtf_EditText);
        }
        #endregion

        #region 拖拽文件
        private void Window_PreviewDrop(object sender, System.Windows.DragEventArgs e)
        {
            try
            {
                // Without a file list in the drop data, GetData returns null and ToList throws.
                // The exception is swallowed, so nothing happens.
                var str = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
                ShowFileTransmissionControl(str.ToList());
            }
            catch (System.Exception)
            {

            }
        }


        #endregion

        #region 发送传输文件请求
        /// <summary>
        /// Starts outgoing transfers, but only when the partner has an IpAddress and is not -1,
        /// OffLine or Hidden. Each file that passes CanSend is added to sendFileManagerList, gets a
        /// row whose Cancel Tag is its MD5, and has a request packet queued for the partner.
        /// </summary>
        private void ShowFileTransmissionControl(List<string> list)
        {
            AccountInfoModel model = DataContext as AccountInfoModel;
            if (model.IpAddress == null || model.ActiveState == -1 || model.ActiveState == Protocols.ActiveStates.OffLine || model.ActiveState == Protocols.ActiveStates.Hidden)
            {
                Promp("对方不在线，无法传送文件！");
                return;
            }
            // Switches the panel to tab index 1 so the new rows are visible.
            tabControl_mes.SelectedIndex = 1;
            foreach (var fileName in list)
            {
                var request = new CSharpWin.SendFileManager(fileName);
                if (udpSendFile.CanSend(request))
                {
                    sendFileManagerList.Add(request);
                    FileInfoControl fic = new FileInfoControl();
                    fic.HorizontalAlignment = HorizontalAlignment.Center;
                    // 添加MD5到FileInfoControl中
                    fic.m_ID = request.MD5;
                    // 添加文件名到FileInfoControl中
                    fic.Tag = request.FileName;


                    #region 填充FileInfoControl中的FileTransfersItem
                    // The row's icon is the one Windows associates with the file's type.
                    fic.img_FileIco.Source = DigitalHelper.NativeMethods.IconToBitmapSource(System.Drawing.Icon.ExtractAssociatedIcon(fileName));
                    fic.txt_FileName.Text = request.Name;
                    fic.txt_FileName.ToolTip = fileName;
                    fic.progressBars.Value = 0;
                    fic.progressBars.Maximum = request.Length;
                    #endregion

                    #region 绑定保存/另存为事件
                    fic.bnt_Save.Visibility = System.Windows.Visibility.Collapsed;

                    fic.bnt_Saveto.Visibility = System.Windows.Visibility.Collapsed;

                    fic.bnt_Canceled.Content = "取消";
                    fic.bnt_Canceled.Click += new RoutedEventHandler(bnt_Canceled_Click);
                    fic.bnt_Canceled.Tag = request.MD5;
                    #endregion

                    // 添加子项到FileTransfersControl.列表
                    this.spanel_filelist.Children.Add(fic);
                    FileRecord();
                    try
                    {
                        // 发起发送请求
                        FileTransferModel sender = new FileTransferModel();
                        // The request carries IPAddress.Any with this window's UDP sender port,
                        // plus the MD5 as ID, so the peer can tell which transfer its reply
                        // concerns.
                        sender.RemotePoint = new IPEndPoint(IPAddress.Any, this.udpSendFile.Port);
                        sender.ID = request.MD5;

                        // 发送UDP包
                        uint ID = AppStaticData.Sequence;
                        IMRequest requestPackage = new IMRequest(Protocols.Version.V_0001, ID, 0xAA);
                        requestPackage.FragmentID = 57;
                        requestPackage.SendUserIdentity = AppStaticData.CurrentUserInfo.UserIdentity;
                        requestPackage.Message = DigitalHelper.P2PHelper.GetBinaryFormatData(sender);
                        using (MemoryStream s = new MemoryStream())
                        {
                            requestPackage.Serialize(s, 0);
                            SendInfoModel ssm = new SendInfoModel()
                            {
                                ID = ID,
                                Sendbuffer = s.ToArray(),
                                Size = (int)s.Length,
                                SendIp = model.IpAddress
                            };
                            // The packet is queued on the shared send list for the partner's
                            // address instead of being sent directly from here.
                            AppStaticData.AddSendList(ssm);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
        /// <summary>
        /// 发送取消
        /// </summary>
        void udpSendFile_FileSendRefuse(object sender, CSharpWin.FileSendEventArgs e)
        {
            // The partner refused: the matching row is removed and a notice is posted.
            if (e.SendFileManager != null)
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    CloseFileList(e.SendFileManager.MD5, "对方拒绝接收文件", true);

                }), null);
            }
        }

        /// <summary>
        /// 发送接受
        /// </summary>
        void udpSendFile_FileSendAccept(object sender, CSharpWin.FileSendEventArgs e)
        {
            // The partner accepted: the row's progress starts and the chat view records it. The
            // bytes themselves are sent from ConfirmReceiverFileInfo.
            if (e.SendFileManager != null)
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // 开始传输文件
                    Start(e.SendFileManager.MD5);
                    InserChatMessage(string.Format("{0} {1}", "对方同意接收文件", e.SendFileManager.FileName));
                }), null);
            }
        }

        /// <summary>
        /// 取消按钮事件
        /// </summary>
        public void bnt_Canceled_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag holds the MD5 string set in ShowFileTransmissionControl. The sender
            // cancels that transfer and the row is removed.
            Button fti = (Button)sender;
            udpSendFile.CancelSend(DigitalHelper.DigitalConvert.ToString(fti.Tag, ""));
            CloseFileList(DigitalHelper.DigitalConvert.ToString(fti.Tag, ""), "您已经取消发送", true);
        }   
        #endregion

        #region 保存事件
        private void bnt_Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Button btn = (Button)sender;
                CSharpWin.RequestSendFileEventArgs rsf = (btn.Tag as CSharpWin.RequestSendFileEventArgs);
                // The file is saved to the process's current directory. Path is set before
                // AcceptReceive is called below.
                rsf.Path = Environment.CurrentDirectory;

                #region 打开文件接收
                try
                {
                    foreach (var item in spanel_filelist.Children)
                    {
                        if (item is FileInfoControl)
                        {

                            {
                                FileInfoControl i = (FileInfoControl)item;
                                if (i.m_ID == rsf.TraFransfersFileStart.MD5)
                                {
                                    i.bnt_Canceled.Content = "取消";
                                    i.bnt_Save.IsEnabled = false;
                                    i.bnt_Saveto.IsEnabled = false;
                                    // Removing with a new delegate instance works because
                                    // delegates compare equal when they share target and method.
                                    // Once accepted, Cancel stops the receive instead of refusing
                                    // it.
                                    i.bnt_Canceled.Click -= new RoutedEventHandler(bnt_Refuse_Click);
                                    i.bnt_Canceled.Click += new RoutedEventHandler(bnt_CancelReceive_Click);
                                    break;
                                }

                            }
                        }

                    }

                }
                catch (System.Exception)
                {
                }

                // The row is started before AcceptReceive, so progress events find a running row.
                Start(rsf.TraFransfersFileStart.MD5);
                udpReceiveFile.AcceptReceive(rsf);
                InserChatMessage(string.Format("{0} {1}", "同意接收文件", rsf.TraFransfersFileStart.FileName));
                #endregion
            }
            catch
            {

            }
        }

     

        /// <summary>
        /// 另存为事件
        /// </summary>
        private void bnt_Saveto_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Button btn = (Button)sender;
                CSharpWin.RequestSendFileEventArgs rsf = (btn.Tag as CSharpWin.RequestSendFileEventArgs);

                using (System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog())
                {
                    // The dialog's filter is limited to the offered file's extension. Example:
                    // "a.zip" gives the pattern "*.zip".
                    System.IO.FileInfo name = new System.IO.FileInfo(rsf.TraFransfersFileStart.FileName);
                    saveFileDialog.AddExtension = true;
                    saveFileDialog.OverwritePrompt = true;
                    saveFileDialog.Title = "另存为";
                    saveFileDialog.Filter = string.Format("{0}文件|*{0}", name.Extension);
                    saveFileDialog.FileName = name.Name;
                    if (System.Windows.Forms.DialogResult.OK == saveFileDialog.ShowDialog())
                    {
                        // Only the directory of the chosen path is kept in rsf.Path. A file name
                        // typed in the dialog is not carried over.
                        rsf.Path = new FileInfo(saveFileDialog.FileName).DirectoryName;

                        #region 打开文件接收
                        try
                        {
                            foreach (var item in spanel_filelist.Children)
                            {
                                if (item is FileInfoControl)
                                {

                                    {
                                        FileInfoControl i = (FileInfoControl)item;
                                        if (i.m_ID == rsf.TraFransfersFileStart.MD5)
                                        {
                                            i.bnt_Canceled.Content = "取消";
                                            i.bnt_Save.IsEnabled = false;
                                            i.bnt_Saveto.IsEnabled = false;
                                            i.bnt_Canceled.Click -= new RoutedEventHandler(bnt_Refuse_Click);
                                            i.bnt_Canceled.Click += new RoutedEventHandler(bnt_CancelReceive_Click);
                                            break;
                                        }

                                    }
                                }

                            }

                        }
                        catch (System.Exception)
                        {
                        }

                        Start(rsf.TraFransfersFileStart.MD5);
                        udpReceiveFile.AcceptReceive(rsf);
                        InserChatMessage(string.Format("{0} {1}", "同意接收文件", rsf.TraFransfersFileStart.FileName));
                        #endregion
                    }
                }
            }
            catch (System.Exception)
            {

            }
        }
        #endregion 


        #region 工具框自适应
        /// <summary>
        /// Shows the file tab once rows exist. If the history tab is hidden, the panel gets 300
        /// width, grid_guanggao is hidden and the window grows by 90.
        /// </summary>
        public void FileRecord()
        {
            if (spanel_filelist.Children.Count > 0)
            {
                if (this.tabItem_filelist.Visibility == System.Windows.Visibility.Collapsed)
                {
                    tabControl_mes.SelectedItem = tabItem_filelist;
                    if (this.tabItem_mes.Visibility == System.Windows.Visibility.Collapsed)
                    {
                        this.tabControl_mes.Width = 300;
                        grid_guanggao.Visibility = System.Windows.Visibility.Collapsed;
                        this.Width += 90;
                    }
                    tabControl_mes.Visibility = System.Windows.Visibility.Visible;
                    tabItem_filelist.Visibility = System.Windows.Visibility.Visible;
                }
            }

        }
        /// <summary>
        /// Runs after a row is removed, and acts only when none remain. With history open, it
        /// switches back to history and hides the file tab without resizing. Otherwise it shrinks
        /// the window by 90 and hides the panel, undoing FileRecord's growth.
        /// </summary>
        private void FileRecordClose()
        {
            if (spanel_filelist.Children.Count == 0)
            {
                if (tabItem_mes.Visibility == System.Windows.Visibility.Visible)
                {
                    tabControl_mes.SelectedItem = tabItem_mes;
                    tabItem_filelist.Visibility = System.Windows.Visibility.Collapsed;
                }
                else
                {
                    this.Width -= 90;
                    tabControl_mes.Visibility = System.Windows.Visibility.Collapsed;
                    tabItem_filelist.Visibility = System.Windows.Visibility.Collapsed;
                    grid_guanggao.Visibility = System.Windows.Visibility.Visible;
                }

            }

        }
        #endregion


        #endregion
        #endregion

        #region 回车发送消息
        private void rtf_EditText_KeyDown(object sender, KeyEventArgs e)
        {
            // Alt+Enter (reported as SystemKey) or Ctrl+Enter appends a line break at the end of
            // the document and raises a synthetic Down key on the editor. A plain Enter sends the
            // message and is marked handled.
            if(e.SystemKey==Key.Return||(Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Return))
            {
                rtf_EditText.AppendText("\r\n");
                rtf_EditText.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, Keyboard.PrimaryDevice.ActiveSource, 0, Key.Down) { RoutedEvent = UIElement.KeyDownEvent });
            }
            else if (e.Key == Key.Return)
            {
                bnt_Send_Click(null, null);
                e.Handled = true;
            }
        }
        #endregion

        #region 接受消息
        /// <summary>
        /// 文件信息
        /// </summary>
        public void ReceiverFileInfo(FileTransferModel fileTransferModel, IPEndPoint ep)
        {
            // Answers a transfer request. It reports this window's UDP receiver port in
            // RemotePoint, wraps the model in a FragmentID 64 packet, and queues it for the
            // requesting endpoint ep.
            fileTransferModel.RemotePoint = new IPEndPoint(IPAddress.Any, udpReceiveFile.Port);
            uint ID = AppStaticData.Sequence;
            IMRequest requestPackage = new IMRequest(Protocols.Version.V_0001, ID, 0xAA);
            requestPackage.FragmentID = 64;
            requestPackage.SendUserIdentity = AppStaticData.CurrentUserInfo.UserIdentity;
            requestPackage.Message = DigitalHelper.P2PHelper.GetBinaryFormatData(fileTransferModel);
            using (MemoryStream s = new MemoryStream())
            {
                requestPackage.Serialize(s, 0);
                SendInfoModel ssm = new SendInfoModel()
                {
                    ID = ID,
                    Sendbuffer = s.ToArray(),
                    Size = (int)s.Length,
                    SendIp = ep
                };
                AppStaticData.AddSendList(ssm);
            }
        }


        /// <summary>
        /// 确认文件信息
        /// </summary>
        public void ConfirmReceiverFileInfo(FileTransferModel fileTransferModel, IPEndPoint ep)
        {
            if (udpSendFile != null)
            {
                // Combines the address the reply came from with the port the peer reported, and
                // makes that the sender's single RemoteEP.
                fileTransferModel.RemotePoint.Address = ep.Address;
                udpSendFile.RemoteEP = fileTransferModel.RemotePoint;
                var result = sendFileManagerList.FirstOrDefault(m => m.MD5 == fileTransferModel.ID);
                if (result != null)
                {
                    try
                    {
                        // Sends the pending file with the generic application icon. The file is
                        // dropped from the pending list only if SendFile does not throw.
                        udpSendFile.SendFile(result, System.Drawing.SystemIcons.Application.ToBitmap());
                        sendFileManagerList.Remove(result);
                    }
                    catch
                    {
                    }
                }
            }
        }
        #endregion

        private void bnt_Send_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            TextRange tr = new TextRange(rtf_EditText.Document.ContentStart, rtf_EditText.Document.ContentEnd);
            // Nothing is sent when the editor has no blocks and its trimmed text is empty.
            if (rtf_EditText.Document.Blocks.Count == 0 && tr.Text.Trim().Length <= 0)
            {
                Promp("请输入要发送的内容。");
                return;
            }
            // 500 or more trimmed characters are rejected, so at most 499 can be sent.
            if (tr.Text.Trim().Length >= 500)
            {
                Promp("您发送的信息内容太长，请分段发送。");
                return;
            }
            // The local echo is added before any network work, so it appears even when the partner
            // has no IpAddress. In that case nothing is stored or sent.
            Border gl = ChatWindowHelper.Construe(this.rtf_EditText);
            ChatWindowHelper.RtbDocumentBlocksAdd(this.rtf_ShowText, gl);
            AccountInfoModel model = DataContext as AccountInfoModel;
            if (model.IpAddress != null)
            {
                uint ID = AppStaticData.Sequence;
                IMRequest messageRequest = new IMRequest(Protocols.Version.V_0001, ID, 0xAA);
                lock (AppStaticData.CurrentUserInfo)
                {
                    messageRequest.SendUserIdentity = AppStaticData.CurrentUserInfo.UserIdentity;
                }
                messageRequest.ReceiveUserIdentity = model.UserIdentity;
                messageRequest.SendClientVersion = 187;
                messageRequest.SendDateTime = DateTime.Now;
                messageRequest.Encode = Encoding.Unicode;
                // Bold and italic come from the editor, and underline from the font panel. They
                // are combined as System.Drawing flags and wrapped in a point-sized
                // System.Drawing.Font for the wire format.
                System.Drawing.FontStyle fontstyle = System.Drawing.FontStyle.Regular;
                if (rtf_EditText.FontWeight == System.Windows.FontWeights.Bold)
                    fontstyle |= System.Drawing.FontStyle.Bold;
                if (rtf_EditText.FontStyle == System.Windows.FontStyles.Italic)
                    fontstyle |= System.Drawing.FontStyle.Italic;
                if (m_FontControl.isUnderscore)
                    fontstyle |= System.Drawing.FontStyle.Underline;

                messageRequest.FontStyle = new System.Drawing.Font(rtf_EditText.FontFamily.Source, (float)rtf_EditText.FontSize, fontstyle, System.Drawing.GraphicsUnit.Point);
                // This cast assumes the editor's Foreground is a SolidColorBrush. Its ARGB
                // channels are copied into the request.
                messageRequest.FontColor = System.Drawing.Color.FromArgb(((SolidColorBrush)rtf_EditText.Foreground).Color.A, ((SolidColorBrush)rtf_EditText.Foreground).Color.R, ((SolidColorBrush)rtf_EditText.Foreground).Color.G, ((SolidColorBrush)rtf_EditText.Foreground).Color.B);
                // The body is built from the editor content and the partner's address.
                // Encoding.Unicode is UTF-16, which the receiver reads back through the request's
                // Encode.
                string mes = ChatWindowHelper.GetRichTextBoxBodyConstrue(this.rtf_EditText, model.IpAddress);
                messageRequest.Message = messageRequest.Encode.GetBytes(mes);
                using (MemoryStream s = new MemoryStream())
                {
                    // The request is serialized once. The same bytes are stored, keyed by the
                    // receiver's identity (which PageCalculate pages over), and sent to the
                    // partner.
                    messageRequest.Serialize(s, 0);
                    ChatMessageModel cmm = new ChatMessageModel();
                    cmm.Account = messageRequest.ReceiveUserIdentity;
                    cmm.SendTime = messageRequest.SendDateTime;
                    cmm.Message = s.ToArray();   
                    chatMesDal.Add(cmm);//保存到数据库
                    AppStaticData.NetWorkServer.Send(s.ToArray(),model.IpAddress);
                }
            }

            // The editor is cleared and refocused whether or not the message was sent.
            rtf_EditText.Document.Blocks.Clear();
            rtf_EditText.Focus();
            this.rtf_ShowText.ScrollToEnd();
        }


    }
}

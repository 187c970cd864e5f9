/*
 * A reusable emoticon picker built in code, with one 24×24 button per cached GIF in the order of
 * AppStaticData.ProjectCacheGifList. Clicking a button inserts that image, tagged with its key,
 * into EditBox through ChatWindowHelper.InsertImage and then hides the window. Closing and losing
 * focus also only hide it, so the single instance held by AppStaticData can be shown again.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Solredex.CC.AppStaticHelper;
using Solredex.CC.ChatHelper;
using Solredex.CC.ChatModel;

namespace Solredex.CC.ChatWindow
{
    /// <summary>
    /// 表情窗口：点选的表情插入编辑框；关闭或失去焦点时只隐藏
    /// </summary>
    public class ChatExpressionWindow : Window
    {
        /// <summary>
        /// Holds the emoticon buttons and sits inside a ScrollViewer, so more buttons than fit in
        /// the 320×220 window can still be reached.
        /// </summary>
        private readonly WrapPanel panel = new WrapPanel { Margin = new Thickness(4) };

        /// <summary>
        /// 表情插入的编辑框
        /// </summary>
        public RichTextBox EditBox { get; set; }

        public ChatExpressionWindow()
        {
            Title = "表情";
            Width = 320;
            Height = 220;
            WindowStyle = WindowStyle.ToolWindow;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel };
            // Runs once, so emoticons added to the cache after this window is first created do not
            // appear in it.
            Fill();
            Deactivated += (s, e) => Hide();
        }

        /// <summary>
        /// 关闭只隐藏，可再次显示
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            // Cancelling keeps the window alive for reuse; calling base afterwards still raises
            // Closing for other listeners.
            e.Cancel = true;
            Hide();
            base.OnClosing(e);
        }

        /// <summary>
        /// 列出缓存的表情
        /// </summary>
        private void Fill()
        {
            foreach (ProjectCacheGifModel gif in AppStaticData.ProjectCacheGifList)
            {
                // OnLoad decodes the bytes at once. The same ImageSource is shared by the button
                // and by every image inserted from it.
                ImageSource source = BitmapFrame.Create(new MemoryStream(gif.Binarys), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                string key = gif.Key;
                Button button = new Button
                {
                    Content = new Image { Source = source, Width = 24, Height = 24, Stretch = Stretch.Uniform },
                    ToolTip = key,
                    Margin = new Thickness(2),
                    Padding = new Thickness(2)
                };
                button.Click += (s, e) =>
                {
                    // With no EditBox set, a click only hides the window.
                    if (EditBox != null)
                    {
                        ChatWindowHelper.InsertImage(EditBox, source, key);
                    }
                    Hide();
                };
                panel.Children.Add(button);
            }
        }
    }
}

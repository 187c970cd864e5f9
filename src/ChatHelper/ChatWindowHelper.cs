/*
 * Moves chat content between the editing RichTextBox and other forms. ReadBlock and ReadInlines
 * walk paragraphs, spans, runs, line breaks and embedded images, handing text and images to
 * callbacks. Construe uses that walk to build a display Border with a sender line, and
 * GetRichTextBoxBodyConstrue uses it to build wire text with images written as <pic|key/>.
 * InsertImage is the one way images enter the edit box: file pick, screenshot and the emoticon
 * window all use it, and it stores the key in the image's Tag for the wire text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Solredex.CC.AppStaticHelper;
using Solredex.CC.DigitalHelper;

namespace Solredex.CC.ChatHelper
{
    /// <summary>
    /// 聊天窗口的富文本操作
    /// </summary>
    public static class ChatWindowHelper
    {
        /// <summary>
        /// 把控件追加到文档末尾
        /// </summary>
        public static void RtbDocumentBlocksAdd(RichTextBox box, UIElement element)
        {
            // A WPF element can have only one logical parent, so an element already shown
            // elsewhere must not be passed in.
            box.Document.Blocks.Add(new BlockUIContainer(element));
        }

        /// <summary>
        /// 生成自己发出的消息（标题加编辑框内容）
        /// </summary>
        public static Border Construe(RichTextBox edit)
        {
            StackPanel panel = new StackPanel();
            string name;
            // Locks on the user object itself, which only excludes other code that locks the same
            // instance.
            lock (AppStaticData.CurrentUserInfo)
            {
                name = AppStaticData.CurrentUserInfo.RealName;
            }
            // The header uses fixed formatting. The message lines below copy the edit box's
            // current font settings, which apply to the whole box and not to single runs.
            panel.Children.Add(new TextBlock
            {
                FontSize = 12,
                FontStyle = FontStyles.Normal,
                FontFamily = new FontFamily("宋体"),
                Foreground = Brushes.Blue,
                Text = name + " " + DateTime.Now.ToString("HH:mm:ss")
            });
            foreach (Block block in edit.Document.Blocks)
            {
                // TextDecorations is read per paragraph because underline is applied through an
                // implicit Paragraph style, as FontControl does.
                TextBlock line = new TextBlock
                {
                    FontFamily = edit.FontFamily,
                    FontSize = edit.FontSize,
                    FontWeight = edit.FontWeight,
                    FontStyle = edit.FontStyle,
                    Foreground = edit.Foreground,
                    TextDecorations = block is Paragraph paragraph ? paragraph.TextDecorations : null,
                    TextWrapping = TextWrapping.Wrap
                };
                // Images are cloned because the originals still belong to the edit box. Text is
                // rebuilt as plain Run objects without their own formatting.
                ReadBlock(block, text => line.Inlines.Add(new Run(text)), image => line.Inlines.Add(new InlineUIContainer(CopyImage(image))));
                panel.Children.Add(line);
            }
            return new Border { Margin = new Thickness(3), Child = panel };
        }

        /// <summary>
        /// 编辑框内容转为消息文本，图片写作 &lt;pic|key/&gt;
        /// </summary>
        public static string GetRichTextBoxBodyConstrue(RichTextBox edit, IPEndPoint friend)
        {
            // Each block becomes one line, and lines are joined with CRLF; images without a string
            // Tag are dropped. Example: paragraphs "hi" plus emoticon key "smile", then "ok", give
            // "hi<pic|smile/>\r\nok".
            List<string> lines = new List<string>();
            foreach (Block block in edit.Document.Blocks)
            {
                StringBuilder line = new StringBuilder();
                ReadBlock(block, text => line.Append(text), image =>
                {
                    string key = image.Tag as string;
                    if (!string.IsNullOrEmpty(key))
                    {
                        line.Append("<pic|").Append(key).Append("/>");
                    }
                });
                lines.Add(line.ToString());
            }
            return string.Join("\r\n", lines);
        }

        /// <summary>
        /// 在光标处插入图片文件
        /// </summary>
        public static void SelectImageInRichTextBox(RichTextBox edit, FileInfo file)
        {
            // OnLoad with Freeze reads the file completely now, so the file is not held open and
            // the image can be used from other threads.
            BitmapImage bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(file.FullName);
            bitmap.EndInit();
            bitmap.Freeze();
            // A new GUID in "N" form (32 hex digits) becomes the key, so the wire text names the
            // picture and does not carry its content.
            InsertImage(edit, bitmap, Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// 在光标处插入主屏幕截图
        /// </summary>
        public static void ScreenshotInRichTextBox(RichTextBox edit)
        {
            // Only the primary screen is captured, at its full pixel bounds.
            System.Drawing.Rectangle bounds = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(bounds.Width, bounds.Height))
            {
                using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap))
                {
                    graphics.CopyFromScreen(bounds.Location, System.Drawing.Point.Empty, bounds.Size);
                }
                // BitmapToImageSource copies the pixels through a PNG stream, so disposing the
                // GDI+ bitmap afterwards does not affect the inserted image.
                InsertImage(edit, ImageConvert.BitmapToImageSource(bitmap), Guid.NewGuid().ToString("N"));
            }
        }

        /// <summary>
        /// 在光标处插入图片，Tag 存图片的 key
        /// </summary>
        internal static void InsertImage(RichTextBox edit, ImageSource source, string key)
        {
            // An empty document has no insertion position, so a paragraph is added and the caret
            // moved into it first.
            if (edit.Document.Blocks.Count == 0)
            {
                edit.Document.Blocks.Add(new Paragraph());
                edit.CaretPosition = edit.Document.ContentStart;
            }
            Image image = new Image { Source = source, Tag = key, Stretch = Stretch.Uniform, MaxWidth = 240 };
            // This InlineUIContainer constructor inserts the container at the given position.
            // Moving the caret to its end keeps consecutive inserts in order.
            InlineUIContainer container = new InlineUIContainer(image, edit.CaretPosition.GetInsertionPosition(LogicalDirection.Forward));
            edit.CaretPosition = container.ElementEnd;
            edit.Focus();
        }

        /// <summary>
        /// 图片控件不能复用，按原样新建一个
        /// </summary>
        private static Image CopyImage(Image image)
        {
            // The Tag is kept so a copied image still maps to the same key.
            return new Image { Source = image.Source, Tag = image.Tag, Stretch = image.Stretch, MaxWidth = image.MaxWidth };
        }

        /// <summary>
        /// 读取一段内容：文字交给 text，图片交给 image
        /// </summary>
        private static void ReadBlock(Block block, Action<string> text, Action<Image> image)
        {
            // A BlockUIContainer holding anything other than an Image contributes nothing. Other
            // block types, such as lists or tables, are flattened to plain text.
            if (block is Paragraph paragraph)
            {
                ReadInlines(paragraph.Inlines, text, image);
            }
            else if (block is BlockUIContainer container)
            {
                if (container.Child is Image picture)
                {
                    image(picture);
                }
            }
            else
            {
                text(new TextRange(block.ContentStart, block.ContentEnd).Text);
            }
        }

        /// <summary>
        /// Recurses into Span, the base of Bold, Italic and Hyperlink, so formatted text is not
        /// lost. Inline containers holding non-images are skipped.
        /// </summary>
        private static void ReadInlines(InlineCollection inlines, Action<string> text, Action<Image> image)
        {
            foreach (Inline inline in inlines)
            {
                if (inline is Run run)
                {
                    text(run.Text);
                }
                else if (inline is LineBreak)
                {
                    // A LineBreak inside a paragraph becomes CRLF, the same separator used between
                    // blocks.
                    text("\r\n");
                }
                else if (inline is Span span)
                {
                    ReadInlines(span.Inlines, text, image);
                }
                else if (inline is InlineUIContainer container && container.Child is Image picture)
                {
                    image(picture);
                }
            }
        }
    }
}

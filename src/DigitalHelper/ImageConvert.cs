/*
 * Turns images into WPF ImageSources: an icon stream into a window icon, and a System.Drawing
 * image into a frozen BitmapImage through an in-memory PNG. Both decode eagerly with OnLoad, so
 * the source stream is not needed afterwards.
 */
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Solredex.CC.DigitalHelper
{
    /// <summary>
    /// 图片转换
    /// </summary>
    public static class ImageConvert
    {
        /// <summary>
        /// 用图标流设置窗口图标（流从头读取）
        /// </summary>
        public static void SetWindowIcon(Window window, Stream stream)
        {
            // Rewinds first, so a stream that was already read still decodes from its start; the
            // stream must be seekable.
            stream.Seek(0, SeekOrigin.Begin);
            window.Icon = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        }

        /// <summary>
        /// System.Drawing 图片转为 WPF 图片
        /// </summary>
        public static ImageSource BitmapToImageSource(System.Drawing.Image image)
        {
            if (image == null)
            {
                return null;
            }
            using (MemoryStream stream = new MemoryStream())
            {
                // PNG is lossless and keeps alpha, so pixels survive the round trip unchanged.
                image.Save(stream, ImageFormat.Png);
                stream.Seek(0, SeekOrigin.Begin);
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                // OnLoad makes EndInit read the whole stream now, which is why returning inside
                // the using that disposes it works. Freeze then allows use from other threads.
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
        }
    }
}

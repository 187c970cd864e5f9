// Stand-in written for this project: replaces the outside Wpf.GifImage library's ImageExpender (no registry serves it).
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Wpf.GifImage
{
    /// <summary>
    /// 显示 System.Drawing 图片的控件，GIF 动画逐帧播放
    /// </summary>
    public class ImageExpender : System.Windows.Controls.Image
    {
        private const int FrameDelayTag = 0x5100;

        private readonly DispatcherTimer timer = new DispatcherTimer();
        private System.Drawing.Image image;
        private BitmapSource[] frames;
        private TimeSpan[] delays;
        private int index;

        public ImageExpender()
        {
            timer.Tick += (s, e) => NextFrame();
            Loaded += (s, e) => StartAnimation();
            Unloaded += (s, e) => timer.Stop();
        }

        /// <summary>
        /// 要显示的图片，设置后宽高取图片大小
        /// </summary>
        public System.Drawing.Image Image
        {
            get { return image; }
            set
            {
                timer.Stop();
                image = value;
                frames = null;
                Source = null;
                if (image == null)
                {
                    return;
                }
                Width = image.Width;
                Height = image.Height;
                LoadFrames();
                Source = frames[0];
                StartAnimation();
            }
        }

        /// <summary>
        /// 读出各帧及其延时
        /// </summary>
        private void LoadFrames()
        {
            int count = 1;
            if (image.FrameDimensionsList.Contains(FrameDimension.Time.Guid))
            {
                count = image.GetFrameCount(FrameDimension.Time);
            }
            byte[] delayBytes = count > 1 && image.PropertyIdList.Contains(FrameDelayTag) ? image.GetPropertyItem(FrameDelayTag).Value : null;
            frames = new BitmapSource[count];
            delays = new TimeSpan[count];
            for (int i = 0; i < count; i++)
            {
                if (count > 1)
                {
                    image.SelectActiveFrame(FrameDimension.Time, i);
                }
                frames[i] = ToSource(image);
                int delay = delayBytes != null && delayBytes.Length >= (i + 1) * 4 ? BitConverter.ToInt32(delayBytes, i * 4) : 0;
                delays[i] = TimeSpan.FromMilliseconds(delay > 1 ? delay * 10 : 100);
            }
            if (count > 1)
            {
                image.SelectActiveFrame(FrameDimension.Time, 0);
            }
        }

        private void StartAnimation()
        {
            if (frames != null && frames.Length > 1 && !timer.IsEnabled)
            {
                index = 0;
                Source = frames[0];
                timer.Interval = delays[0];
                timer.Start();
            }
        }

        private void NextFrame()
        {
            index = (index + 1) % frames.Length;
            Source = frames[index];
            timer.Interval = delays[index];
        }

        private static BitmapSource ToSource(System.Drawing.Image frame)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                frame.Save(stream, ImageFormat.Png);
                stream.Seek(0, SeekOrigin.Begin);
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
        }
    }
}

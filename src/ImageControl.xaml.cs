/*
 * Shows a single cached animated image once loaded, wrapping the first entry of
 * AppStaticData.ProjectCacheGifList in an ImageExpender inside the border.
 */
using System.Windows;
using System.Windows.Media;
using Solredex.CC.AppStaticHelper;
using Wpf.GifImage;
using Solredex.CC.DigitalHelper;

namespace Solredex.CC.ChatWindow
{
    /// <summary>
    /// ImageControl.xaml 的交互逻辑
    /// </summary>
    public partial class ImageControl
    {

        private string key = string.Empty;
        public ImageControl(string key)
        {
            InitializeComponent();
            {
                this.key = key;
                this.Loaded += new RoutedEventHandler(ImageControl_Loaded);


            }
        }

        private void ImageControl_Loaded(object sender, RoutedEventArgs e)
        {
            ImageExpender imageExpender = new ImageExpender();
            imageExpender.Stretch = Stretch.None;
            // Uses the first cached entry, so the list must hold at least one item when the
            // control loads.
            imageExpender.Image = new System.Drawing.Bitmap(DigitalConvert.BytesToStream(AppStaticData.ProjectCacheGifList[0].Binarys));//取一个图
            // The border takes the image's own size, since Stretch is None.
            border.Width = imageExpender.Width;
            border.Height = imageExpender.Height;
            border.Child = imageExpender;
        }
    }
}

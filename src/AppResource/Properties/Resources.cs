/*
 * Loads the window icon from the embedded resource AppResource.Logo.ico on first read and returns
 * the same Icon on later reads.
 */
using System.Drawing;
using System.IO;

namespace AppResource.Properties
{
    /// <summary>
    /// 程序资源
    /// </summary>
    internal static class Resources
    {
        private static Icon logo;

        /// <summary>
        /// 窗口图标（嵌入资源 AppResource.Logo.ico）
        /// </summary>
        public static Icon Logo
        {
            get
            {
                if (logo == null)
                {
                    using (Stream stream = typeof(Resources).Assembly.GetManifestResourceStream("AppResource.Logo.ico"))
                    {
                        logo = new Icon(stream);
                    }
                }
                return logo;
            }
        }
    }
}

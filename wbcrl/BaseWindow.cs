using System.Windows;
using System.Windows.Input;

namespace Solredex.CC.WindowContorl
{
    /// <summary>
    /// 无边框窗口基类
    /// </summary>
    public class BaseWindow : Window
    {
        /// <summary>
        /// 无标题栏时按住窗口拖动
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
    }
}

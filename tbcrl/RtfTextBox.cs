using System.Windows.Controls;
using System.Windows.Input;

namespace Solredex.CC.TextBoxContorl
{
    /// <summary>
    /// 聊天用富文本框
    /// </summary>
    public class RtfTextBox : RichTextBox
    {
        /// <summary>
        /// 设置右键菜单：1 消息显示框（复制、全选），2 消息编辑框（剪切、复制、粘贴、全选）
        /// </summary>
        public void SetMenuItem(int type)
        {
            ContextMenu menu = new ContextMenu();
            // Type 2 adds Cut and Paste. Any other value gives only Copy and Select All.
            if (type == 2)
            {
                menu.Items.Add(CreateItem("剪切", ApplicationCommands.Cut));
            }
            menu.Items.Add(CreateItem("复制", ApplicationCommands.Copy));
            if (type == 2)
            {
                menu.Items.Add(CreateItem("粘贴", ApplicationCommands.Paste));
            }
            menu.Items.Add(CreateItem("全选", ApplicationCommands.SelectAll));
            ContextMenu = menu;
        }

        private MenuItem CreateItem(string header, RoutedUICommand command)
        {
            // CommandTarget sends each command to this box rather than to whichever element has
            // focus.
            return new MenuItem { Header = header, Command = command, CommandTarget = this };
        }
    }
}

/*
 * A keyboard handler that keeps a text box numeric by marking every key other than digits and the
 * listed editing keys as handled.
 */
using System.Windows.Input;

namespace Solredex.CC.DigitalHelper
{
    /// <summary>
    /// 基本控件输入校验
    /// </summary>
    public static class BasicControlsValidation
    {
        /// <summary>
        /// 只许输入数字和编辑键
        /// </summary>
        public static void TextBoxValidationNumber(object sender, KeyEventArgs e)
        {
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            // Top-row digits count only without Shift, since Shift turns them into symbols; keypad
            // digits are accepted regardless of modifiers.
            bool digit = (e.Key >= Key.D0 && e.Key <= Key.D9 && !shift) || (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9);
            bool edit = e.Key == Key.Back || e.Key == Key.Delete || e.Key == Key.Left || e.Key == Key.Right
                || e.Key == Key.Home || e.Key == Key.End || e.Key == Key.Tab || e.Key == Key.Enter;
            if (!digit && !edit)
            {
                e.Handled = true;
            }
        }
    }
}

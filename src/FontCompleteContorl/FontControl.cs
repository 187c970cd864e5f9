/*
 * A toolbar built in code that sets font family, size, bold, italic, underline and colour on a
 * RichTextBox. Every setting except underline goes on the box itself, so it affects all its text
 * and not just a selection. Underline is applied as an implicit Paragraph style in the box's
 * resources. Family and size start from the box's current values; colour starts at black.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

namespace Solredex.CC.FontCompleteContorl
{
    /// <summary>
    /// 字体设置栏：字体、字号、粗体、斜体、下划线、颜色，设到编辑框上
    /// </summary>
    public class FontControl : UserControl
    {
        private readonly RichTextBox box;

        /// <summary>
        /// 是否下划线
        /// </summary>
        public bool isUnderscore { get; private set; }

        public FontControl(RichTextBox box)
        {
            this.box = box;
            StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal };

            // Duplicate family names are dropped. If the system list lacks the box's own family,
            // it is put first so SelectedItem has a match.
            List<string> families = Fonts.SystemFontFamilies.Select(f => f.Source).Distinct().OrderBy(s => s).ToList();
            if (!families.Contains(box.FontFamily.Source))
            {
                families.Insert(0, box.FontFamily.Source);
            }
            ComboBox family = new ComboBox { Width = 120, Margin = new Thickness(2), ItemsSource = families, SelectedItem = box.FontFamily.Source };
            // The handler is attached after the initial SelectedItem, so building the control does
            // not reset the box's family.
            family.SelectionChanged += (s, e) => box.FontFamily = new FontFamily((string)family.SelectedItem);
            panel.Children.Add(family);

            ComboBox size = new ComboBox { Width = 50, Margin = new Thickness(2) };
            // Offers whole sizes 9 to 24 as doubles, matching the double that Math.Round returns
            // for the initial selection.
            for (int i = 9; i <= 24; i++)
            {
                size.Items.Add((double)i);
            }
            // Math.Round rounds to even, so 12.5 selects 12. A size outside 9 to 24, such as 30,
            // leaves nothing selected.
            size.SelectedItem = Math.Round(box.FontSize);
            size.SelectionChanged += (s, e) => box.FontSize = (double)size.SelectedItem;
            panel.Children.Add(size);

            panel.Children.Add(CreateToggle("粗体", on => box.FontWeight = on ? FontWeights.Bold : FontWeights.Normal));
            panel.Children.Add(CreateToggle("斜体", on => box.FontStyle = on ? FontStyles.Italic : FontStyles.Normal));
            panel.Children.Add(CreateToggle("下划线", SetUnderline));

            ComboBox color = new ComboBox { Width = 60, Margin = new Thickness(2) };
            AddColor(color, "黑色", Colors.Black);
            AddColor(color, "红色", Colors.Red);
            AddColor(color, "蓝色", Colors.Blue);
            AddColor(color, "绿色", Colors.Green);
            AddColor(color, "紫色", Colors.Purple);
            AddColor(color, "橙色", Colors.Orange);
            AddColor(color, "灰色", Colors.Gray);
            color.SelectionChanged += (s, e) => box.Foreground = new SolidColorBrush((Color)((ComboBoxItem)color.SelectedItem).Tag);
            // Set after the handler is attached, so constructing the control resets the box's
            // foreground to black.
            color.SelectedIndex = 0;
            panel.Children.Add(color);

            Content = panel;
        }

        private static ToggleButton CreateToggle(string text, Action<bool> changed)
        {
            ToggleButton button = new ToggleButton { Content = text, Margin = new Thickness(2), Padding = new Thickness(4, 0, 4, 0) };
            // Comparing with true makes the indeterminate null state count as off.
            button.Click += (s, e) => changed(button.IsChecked == true);
            return button;
        }

        private static void AddColor(ComboBox color, string name, Color value)
        {
            // Tag holds the Color so the selection handler can build a brush without parsing the
            // name.
            color.Items.Add(new ComboBoxItem { Content = name, Foreground = new SolidColorBrush(value), Tag = value });
        }

        /// <summary>
        /// 下划线：编辑框内段落的隐式样式
        /// </summary>
        private void SetUnderline(bool on)
        {
            isUnderscore = on;
            if (on)
            {
                Style style = new Style(typeof(Paragraph));
                style.Setters.Add(new Setter(Paragraph.TextDecorationsProperty, TextDecorations.Underline));
                // Keyed by the Paragraph type, the style applies to every paragraph in the box,
                // existing and new, that has no explicit style.
                box.Resources[typeof(Paragraph)] = style;
            }
            else
            {
                // Removing the style returns paragraphs to their default decorations.
                box.Resources.Remove(typeof(Paragraph));
            }
        }
    }
}

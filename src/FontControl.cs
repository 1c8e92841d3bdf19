/*
 * Formatting bar bound to one RichTextBox. Each combo box, button or toggle sets a property on the
 * editor itself or its resources, not on the current selection, so a choice affects all content
 * without its own formatting.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

namespace Solredex.CC.FontCompleteContorl
{
	/// <summary>
	/// 字体栏：设置编辑框的字体、字号、颜色、粗体、斜体和下划线
	/// </summary>
	public class FontControl : StackPanel
	{
		RichTextBox richTextBox;

		/// <summary>
		/// 是否加下划线
		/// </summary>
		public bool isUnderscore;

		public FontControl(RichTextBox richTextBox)
		{
			this.richTextBox = richTextBox;
			this.Orientation = Orientation.Horizontal;
			this.Margin = new Thickness(0, 2, 0, 0);

			ComboBox cb_FontFamily = new ComboBox() { Width = 120, Margin = new Thickness(0, 0, 3, 0), ToolTip = "字体" };
			// Font names are sorted; if the editor's current family is not among them, the combo
			// box starts with nothing selected.
			cb_FontFamily.ItemsSource = Fonts.SystemFontFamilies.Select(f => f.Source).OrderBy(f => f).ToList();
			cb_FontFamily.SelectedItem = richTextBox.FontFamily.Source;
			// The handler is attached after the initial selection, so setting that selection does
			// not change the editor.
			cb_FontFamily.SelectionChanged += (sender, e) => richTextBox.FontFamily = new FontFamily((string)cb_FontFamily.SelectedItem);
			this.Children.Add(cb_FontFamily);

			ComboBox cb_FontSize = new ComboBox() { Width = 50, Margin = new Thickness(0, 0, 3, 0), ToolTip = "字号" };
			cb_FontSize.ItemsSource = new double[] { 9, 10, 11, 12, 14, 16, 18, 20, 24, 28, 36 };
			// The item matches only if the editor's FontSize equals a listed value: 12 selects 12,
			// while 13 leaves the box empty.
			cb_FontSize.SelectedItem = richTextBox.FontSize;
			cb_FontSize.SelectionChanged += (sender, e) => richTextBox.FontSize = (double)cb_FontSize.SelectedItem;
			this.Children.Add(cb_FontSize);

			Button bnt_Color = new Button() { Content = "颜色", Width = 40, Margin = new Thickness(0, 0, 3, 0), ToolTip = "字体颜色" };
			bnt_Color.Click += bnt_Color_Click;
			this.Children.Add(bnt_Color);

			AddToggle("B", "粗体", on => richTextBox.FontWeight = on ? FontWeights.Bold : FontWeights.Normal);
			AddToggle("I", "斜体", on => richTextBox.FontStyle = on ? FontStyles.Italic : FontStyles.Normal);
			// Underline is applied through an implicit Paragraph style in the editor's resources,
			// which underlines every paragraph that sets no TextDecorations of its own; removing
			// the key turns it off.
			AddToggle("U", "下划线", on => {
				isUnderscore = on;
				if (on) {
					Style style = new Style(typeof(Paragraph));
					style.Setters.Add(new Setter(Paragraph.TextDecorationsProperty, TextDecorations.Underline));
					richTextBox.Resources[typeof(Paragraph)] = style;
				} else {
					richTextBox.Resources.Remove(typeof(Paragraph));
				}
			});
		}

		private void AddToggle(string content, string toolTip, Action<bool> changed)
		{
			ToggleButton toggle = new ToggleButton() { Content = content, Width = 24, Margin = new Thickness(0, 0, 3, 0), ToolTip = toolTip };
			// IsChecked is a nullable bool; comparing it with true treats null as off.
			toggle.Click += (sender, e) => changed(toggle.IsChecked == true);
			this.Children.Add(toggle);
		}

		private void bnt_Color_Click(object sender, RoutedEventArgs e)
		{
			using (System.Windows.Forms.ColorDialog dialog = new System.Windows.Forms.ColorDialog()) {
				if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
					// The WinForms colour's four channels, alpha included, are copied one by one
					// into a WPF Color.
					richTextBox.Foreground = new SolidColorBrush(Color.FromArgb(dialog.Color.A, dialog.Color.R, dialog.Color.G, dialog.Color.B));
				}
			}
		}
	}
}

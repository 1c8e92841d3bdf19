/*
 * Gives a WPF RichTextBox a context menu of standard clipboard commands; SetMenuItem builds a
 * fresh menu on each call, and any type other than 2 gets only Copy and Select All.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace Solredex.CC.TextBoxContorl
{
	/// <summary>
	/// 带右键菜单的 RichTextBox
	/// </summary>
	public class RtfTextBox : RichTextBox
	{
		/// <summary>
		/// 1：显示框（复制、全选）；2：编辑框（剪切、复制、粘贴、全选）
		/// </summary>
		public void SetMenuItem(int type)
		{
			this.ContextMenu = new ContextMenu();
			if (type == 2) {
				AddMenuItem("剪切", ApplicationCommands.Cut);
			}
			AddMenuItem("复制", ApplicationCommands.Copy);
			if (type == 2) {
				AddMenuItem("粘贴", ApplicationCommands.Paste);
			}
			AddMenuItem("全选", ApplicationCommands.SelectAll);
		}

		private void AddMenuItem(string header, ICommand command)
		{
			// CommandTarget ties each command to this box rather than to whatever element holds
			// keyboard focus.
			this.ContextMenu.Items.Add(new MenuItem() { Header = header, Command = command, CommandTarget = this });
		}
	}
}

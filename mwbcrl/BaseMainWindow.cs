/*
 * Base window whose left-button presses start DragMove, letting borderless subclasses be moved
 * with the mouse.
 */
using System.Windows;
using System.Windows.Input;

namespace Solredex.CC.MainWindowContorl
{
	/// <summary>
	/// 无边框窗口的基类：按住鼠标左键可拖动窗口
	/// </summary>
	public class BaseMainWindow : Window
	{
		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonDown(e);
			if (e.ButtonState == MouseButtonState.Pressed) {
				this.DragMove();
			}
		}
	}
}

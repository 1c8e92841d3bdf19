/*
 * A single topmost emoji picker shared by all chat windows. A static class handler records the
 * ChatToolWindow that last took keyboard focus, and a clicked emoji is typed into that window's
 * editor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Solredex.CC.ChatWindow
{
	/// <summary>
	/// 表情窗口：选中的表情插入到打开它的聊天窗口的编辑框；关闭只是隐藏
	/// </summary>
	public class ChatExpressionWindow : Window
	{
		static ChatToolWindow lastChatWindow;

		static ChatExpressionWindow()
		{
			// 记住最后获得焦点的聊天窗口，即点击“表情”的窗口
			EventManager.RegisterClassHandler(typeof(ChatToolWindow), Keyboard.GotKeyboardFocusEvent,
				new KeyboardFocusChangedEventHandler((sender, e) => lastChatWindow = (ChatToolWindow)sender));
		}

		public ChatExpressionWindow()
		{
			this.Title = "表情";
			this.Width = 220;
			this.SizeToContent = SizeToContent.Height;
			this.ResizeMode = ResizeMode.NoResize;
			this.ShowInTaskbar = false;
			this.Topmost = true;

			WrapPanel panel = new WrapPanel();
			foreach (string expression in new[] { "😀", "😁", "😂", "😊", "😍", "😎", "😉", "😢", "😡", "😮", "👍", "👏", "🌹", "❤" }) {
				Button button = new Button() { Content = expression, Width = 34, Height = 34, FontSize = 18 };
				button.Click += (sender, e) => {
					this.Hide();
					// The recorded window may have closed since it last had focus; a window that
					// is not visible receives nothing.
					if (lastChatWindow != null && lastChatWindow.IsVisible) {
						lastChatWindow.Activate();
						// Setting Selection.Text replaces any selected text; moving the caret to
						// the selection end leaves the cursor after the emoji.
						lastChatWindow.rtf_EditText.Selection.Text = expression;
						lastChatWindow.rtf_EditText.CaretPosition = lastChatWindow.rtf_EditText.Selection.End;
						lastChatWindow.rtf_EditText.Focus();
					}
				};
				panel.Children.Add(button);
			}
			this.Content = panel;

			// Cancelling Closing keeps the one shared instance reusable.
			this.Closing += (sender, e) => {
				e.Cancel = true;
				this.Hide();
			};
		}
	}
}

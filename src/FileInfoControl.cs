/*
 * One row of a file-transfer list. It builds its icon, name, size, hidden progress bar and
 * receive, save-as and refuse buttons in code, and exposes them as public fields for the owning
 * window to fill and wire.
 */
using System.Windows;
using System.Windows.Controls;

namespace Solredex.CC.WindowContorl
{
	/// <summary>
	/// 文件传输列表中的一行：图标、文件名、大小、进度和按钮
	/// </summary>
	public class FileInfoControl : Border
	{
		public string m_ID;
		public Image img_FileIco = new Image() { Width = 32, Height = 32, Margin = new Thickness(0, 0, 5, 0) };
		public TextBlock txt_FileName = new TextBlock() { Width = 200, TextTrimming = TextTrimming.CharacterEllipsis };
		public TextBlock txt_FileSize = new TextBlock();
		/// <summary>
		/// Hidden rather than Collapsed, so the row keeps its height before Start shows the bar.
		/// </summary>
		public ProgressBar progressBars = new ProgressBar() { Height = 8, Margin = new Thickness(0, 2, 0, 2), Visibility = Visibility.Hidden };
		public Button bnt_Save = new Button() { Content = "接收", Width = 45 };
		public Button bnt_Saveto = new Button() { Content = "另存为", Width = 45, Margin = new Thickness(3, 0, 3, 0) };
		public Button bnt_Canceled = new Button() { Content = "拒绝", Width = 45 };

		long transfersSize;

		public FileInfoControl()
		{
			this.BorderBrush = System.Windows.Media.Brushes.LightGray;
			this.BorderThickness = new Thickness(0, 0, 0, 1);
			this.Padding = new Thickness(3);

			StackPanel buttons = new StackPanel() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
			buttons.Children.Add(bnt_Save);
			buttons.Children.Add(bnt_Saveto);
			buttons.Children.Add(bnt_Canceled);

			StackPanel info = new StackPanel();
			info.Children.Add(txt_FileName);
			info.Children.Add(txt_FileSize);
			info.Children.Add(progressBars);
			info.Children.Add(buttons);

			DockPanel row = new DockPanel();
			// DockPanel docks the icon to the left by default, and LastChildFill gives the info
			// panel the remaining width.
			row.Children.Add(img_FileIco);
			row.Children.Add(info);
			this.Child = row;
		}

		/// <summary>
		/// 开始传输：显示进度
		/// </summary>
		public void Start()
		{
			progressBars.Visibility = Visibility.Visible;
		}

		/// <summary>
		/// 已传输的字节数
		/// </summary>
		public long TransfersSize {
			get { return transfersSize; }
			set {
				transfersSize = value;
				// ProgressBar coerces Value into its Minimum to Maximum range, which is 0 to 100
				// by default. The owner must set Maximum, for example to the file length, for byte
				// counts to show as progress.
				progressBars.Value = value;
			}
		}
	}
}

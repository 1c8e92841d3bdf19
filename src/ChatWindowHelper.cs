/*
 * WPF helpers for the chat window. They append blocks to a RichTextBox document and insert a file
 * image or a capture of all screens at the caret. They convert GDI+ bitmaps and icons to
 * ImageSource, size maximized borderless windows to the monitor's work area through a
 * WM_GETMINMAXINFO hook, and filter keys for numeric text boxes.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Image = System.Windows.Controls.Image;
using Point = System.Drawing.Point;

namespace Solredex.CC.ChatHelper
{
	public static class ChatWindowHelper
	{
		/// <summary>
		/// 在文档末尾添加一个元素（提示、聊天记录）
		/// </summary>
		public static void RtbDocumentBlocksAdd(RichTextBox richTextBox, UIElement element)
		{
			richTextBox.Document.Blocks.Add(new BlockUIContainer(element));
		}

		/// <summary>
		/// 在编辑框的光标处插入图片
		/// </summary>
		public static void SelectImageInRichTextBox(RichTextBox richTextBox, FileInfo fileInfo)
		{
			using (FileStream stream = fileInfo.OpenRead()) {
				InsertImage(richTextBox, ImageConvert.StreamToImageSource(stream));
			}
		}

		/// <summary>
		/// 截取屏幕，插入到编辑框的光标处
		/// </summary>
		public static void ScreenshotInRichTextBox(RichTextBox richTextBox)
		{
			// VirtualScreen spans all monitors; its origin is negative when a monitor sits left of
			// or above the primary one, and CopyFromScreen uses it as the source point.
			Rectangle bounds = System.Windows.Forms.SystemInformation.VirtualScreen;
			using (Bitmap bitmap = new Bitmap(bounds.Width, bounds.Height)) {
				using (Graphics graphics = Graphics.FromImage(bitmap)) {
					graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
				}
				InsertImage(richTextBox, ImageConvert.BitmapToImageSource(bitmap));
			}
		}

		private static void InsertImage(RichTextBox richTextBox, ImageSource source)
		{
			Image image = new Image() { Source = source, MaxWidth = 300, Stretch = Stretch.Uniform };
			// The InlineUIContainer constructor inserts itself at the given position, so the new
			// object need not be kept.
			new InlineUIContainer(image, richTextBox.CaretPosition.GetInsertionPosition(LogicalDirection.Forward));
			richTextBox.Focus();
		}
	}

	public static class ImageConvert
	{
		public static ImageSource StreamToImageSource(Stream stream)
		{
			// OnLoad decodes the whole image at once, so callers may dispose the stream as soon as
			// this returns.
			return BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
		}

		public static ImageSource BitmapToImageSource(Bitmap bitmap)
		{
			using (MemoryStream stream = new MemoryStream()) {
				bitmap.Save(stream, ImageFormat.Png);
				// Save leaves the position at the end, so the stream must be rewound before it is
				// decoded.
				stream.Seek(0, SeekOrigin.Begin);
				return StreamToImageSource(stream);
			}
		}

		/// <summary>
		/// 用刚写入 stream 的图标设置窗口图标
		/// </summary>
		public static void SetWindowIcon(Window window, MemoryStream stream)
		{
			stream.Seek(0, SeekOrigin.Begin);
			window.Icon = StreamToImageSource(stream);
		}
	}

	public static class NativeMethods
	{
		public static ImageSource IconToBitmapSource(Icon icon)
		{
			return Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
		}
	}

	public static class Win32
	{
		const int WM_GETMINMAXINFO = 0x0024;

		[StructLayout(LayoutKind.Sequential)]
		struct MINMAXINFO
		{
			/// <summary>
			/// Field order must match the native MINMAXINFO, five POINTs, because the struct is
			/// copied from and back into lParam.
			/// </summary>
			public Point ptReserved;
			public Point ptMaxSize;
			public Point ptMaxPosition;
			public Point ptMinTrackSize;
			public Point ptMaxTrackSize;
		}

		/// <summary>
		/// 无边框窗口最大化时铺满所在屏幕的工作区
		/// </summary>
		public static IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			if (msg == WM_GETMINMAXINFO) {
				System.Windows.Forms.Screen screen = System.Windows.Forms.Screen.FromHandle(hwnd);
				MINMAXINFO info = (MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(MINMAXINFO));
				// The position is relative to the monitor's full bounds. Example: a monitor at
				// (0,0) that is 1920 by 1080, with a 40-pixel taskbar on top, gives position
				// (0,40) and size 1920 by 1040.
				info.ptMaxPosition = new Point(screen.WorkingArea.Left - screen.Bounds.Left, screen.WorkingArea.Top - screen.Bounds.Top);
				info.ptMaxSize = new Point(screen.WorkingArea.Width, screen.WorkingArea.Height);
				Marshal.StructureToPtr(info, lParam, true);
				// Marking the message handled keeps the default window procedure from replacing
				// these values.
				handled = true;
			}
			return IntPtr.Zero;
		}
	}

	public static class BasicControlsValidation
	{
		/// <summary>
		/// 只让数字和编辑键进入文本框
		/// </summary>
		public static void TextBoxValidationNumber(object sender, KeyEventArgs e)
		{
			// Top-row digits count only with no modifier held, so Shift+2 and similar symbols are
			// blocked; keypad digits pass regardless of modifiers.
			bool digit = (e.Key >= Key.D0 && e.Key <= Key.D9 && Keyboard.Modifiers == ModifierKeys.None)
				|| (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9);
			bool edit = e.Key == Key.Back || e.Key == Key.Delete || e.Key == Key.Left || e.Key == Key.Right
				|| e.Key == Key.Up || e.Key == Key.Down || e.Key == Key.Tab;
			// A handled key goes no further, so any key outside both lists, such as Enter or Home,
			// is rejected.
			e.Handled = !(digit || edit);
		}
	}
}

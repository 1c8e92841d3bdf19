// 代替 CSharpWin 的文件传输列表控件：只有聊天窗口未用到的代码（fileTransfersItem_Save_Click、CloseFileList(FileTransfersItem, …)）所引用的成员，仅供编译。
using System.Net;

namespace CSharpWin
{
	public class FileTransferManager
	{
	}

	public enum FileTransfersItemStyle
	{
		View
	}

	public class FileTransfersItem
	{
		public object Tag { get; set; }
		public string Text { get; set; }
		public FileTransfersItemStyle Style { get; set; }

		public void Start()
		{
		}

		public void Dispose()
		{
		}
	}

	public class FileTansfersContainer
	{
		public void RemoveItem(FileTransfersItem item)
		{
		}
	}

	public class ControlTag
	{
		public ControlTag(string md5, string fileName, IPEndPoint remoteIP)
		{
		}
	}
}

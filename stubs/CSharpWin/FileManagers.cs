// 代替 UDP 文件传输库 CSharpWin（此处无法获得）的小型可用实现：文件、事件参数和委托。
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;

namespace CSharpWin
{
	public class SendFileManager
	{
		public string MD5 { get; private set; }
		public string Name { get; private set; }
		public string FileName { get; private set; }
		public long Length { get; private set; }

		internal IPEndPoint Remote;
		internal long AcknowledgedOffset = -1;
		internal AutoResetEvent Acknowledged = new AutoResetEvent(false);

		public SendFileManager(string path)
		{
			FileInfo fileInfo = new FileInfo(path);
			FileName = fileInfo.FullName;
			Name = fileInfo.Name;
			Length = fileInfo.Length;
			using (FileStream stream = fileInfo.OpenRead()) {
				using (MD5 md5 = System.Security.Cryptography.MD5.Create()) {
					MD5 = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "");
				}
			}
		}
	}

	public class ReceiveFileManager
	{
		FileStream stream;
		long length;

		public string MD5 { get; private set; }
		internal long ReceivedLength { get; private set; }
		internal bool Completed { get; private set; }

		internal ReceiveFileManager(string md5, string path, long length)
		{
			MD5 = md5;
			this.length = length;
			stream = File.Create(path);
		}

		internal void Write(byte[] data)
		{
			stream.Write(data, 0, data.Length);
			ReceivedLength += data.Length;
			if (ReceivedLength >= length) {
				Completed = true;
				Close();
			}
		}

		internal void Close()
		{
			stream.Dispose();
		}
	}

	public class TraFransfersFileStart
	{
		public string MD5 { get; private set; }
		public string FileName { get; private set; }
		public long Length { get; private set; }
		public Bitmap Image { get; private set; }

		internal TraFransfersFileStart(string md5, string fileName, long length, Bitmap image)
		{
			MD5 = md5;
			FileName = fileName;
			Length = length;
			Image = image;
		}
	}

	public class RequestSendFileEventArgs : EventArgs
	{
		public TraFransfersFileStart TraFransfersFileStart { get; private set; }
		public IPEndPoint RemoteIP { get; private set; }
		public string Path { get; set; }
		public bool Cancel { get; set; }

		internal RequestSendFileEventArgs(TraFransfersFileStart start, IPEndPoint remoteIP)
		{
			TraFransfersFileStart = start;
			RemoteIP = remoteIP;
			Path = string.Empty;
		}
	}

	public class FileSendEventArgs : EventArgs
	{
		public SendFileManager SendFileManager { get; private set; }

		internal FileSendEventArgs(SendFileManager sendFileManager)
		{
			SendFileManager = sendFileManager;
		}
	}

	public class FileSendBufferEventArgs : FileSendEventArgs
	{
		public int Size { get; private set; }

		internal FileSendBufferEventArgs(SendFileManager sendFileManager, int size) : base(sendFileManager)
		{
			Size = size;
		}
	}

	public class FileReceiveEventArgs : EventArgs
	{
		public ReceiveFileManager ReceiveFileManager { get; private set; }
		public object Tag { get; private set; }

		internal FileReceiveEventArgs(ReceiveFileManager receiveFileManager, object tag)
		{
			ReceiveFileManager = receiveFileManager;
			Tag = tag;
		}
	}

	public class FileReceiveBufferEventArgs : FileReceiveEventArgs
	{
		public int Size { get; private set; }

		internal FileReceiveBufferEventArgs(ReceiveFileManager receiveFileManager, int size) : base(receiveFileManager, receiveFileManager.MD5)
		{
			Size = size;
		}
	}

	public delegate void RequestSendFileEventHandler(object sender, RequestSendFileEventArgs e);
	public delegate void FileSendEventHandler(object sender, FileSendEventArgs e);
	public delegate void FileSendBufferEventHandler(object sender, FileSendBufferEventArgs e);
	public delegate void FileReceiveEventHandler(object sender, FileReceiveEventArgs e);
	public delegate void FileReceiveBufferEventHandler(object sender, FileReceiveBufferEventArgs e);
}

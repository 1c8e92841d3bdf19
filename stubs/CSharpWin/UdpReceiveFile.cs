// 代替 UDP 文件传输库 CSharpWin（此处无法获得）的小型可用实现：接收端。
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;

namespace CSharpWin
{
	/// <summary>
	/// 接收文件：收到提供时询问用户，同意后写入 Path 下，每块回送确认
	/// </summary>
	public class UdpReceiveFile : UdpFilePeer
	{
		Dictionary<string, ReceiveFileManager> receiveFiles = new Dictionary<string, ReceiveFileManager>();

		public event RequestSendFileEventHandler RequestSendFile;
		public event FileReceiveBufferEventHandler FileReceiveBuffer;
		public event FileReceiveEventHandler FileReceiveComplete;
		public event FileReceiveEventHandler FileReceiveCancel;

		public UdpReceiveFile(int port) : base(port)
		{
		}

		/// <summary>
		/// 回复发送方：e.Cancel 时拒绝，否则在 e.Path 下创建文件并同意
		/// </summary>
		public void AcceptReceive(RequestSendFileEventArgs e)
		{
			TraFransfersFileStart start = e.TraFransfersFileStart;
			if (e.Cancel) {
				Send(e.RemoteIP, Command.Refuse, start.MD5);
				return;
			}
			ReceiveFileManager receiveFileManager = new ReceiveFileManager(start.MD5, Path.Combine(e.Path, start.FileName), start.Length);
			lock (receiveFiles) {
				receiveFiles[start.MD5] = receiveFileManager;
			}
			Send(e.RemoteIP, Command.Accept, start.MD5);
		}

		public void CancelReceive(string md5, IPEndPoint remoteIP)
		{
			Remove(md5);
			Send(remoteIP, Command.Cancel, md5);
		}

		/// <summary>
		/// 停止接收该文件并关闭它
		/// </summary>
		private ReceiveFileManager Remove(string md5)
		{
			ReceiveFileManager receiveFileManager;
			lock (receiveFiles) {
				receiveFiles.TryGetValue(md5, out receiveFileManager);
				receiveFiles.Remove(md5);
			}
			if (receiveFileManager != null) {
				receiveFileManager.Close();
			}
			return receiveFileManager;
		}

		internal override void Handle(Command command, string md5, BinaryReader reader, IPEndPoint from)
		{
			switch (command) {
				case Command.Offer:
					string fileName = reader.ReadString();
					long length = reader.ReadInt64();
					Bitmap image = new Bitmap(new MemoryStream(reader.ReadBytes(reader.ReadInt32())));
					RequestSendFile?.Invoke(this, new RequestSendFileEventArgs(new TraFransfersFileStart(md5, fileName, length, image), from));
					break;
				case Command.Data:
					long offset = reader.ReadInt64();
					byte[] data = reader.ReadBytes(reader.ReadInt32());
					ReceiveData(md5, offset, data, from);
					break;
				case Command.Cancel:
					FileReceiveCancel?.Invoke(this, new FileReceiveEventArgs(Remove(md5), md5));
					break;
			}
		}

		/// <summary>
		/// 写入按顺序到达的块，重复的块只确认不写
		/// </summary>
		private void ReceiveData(string md5, long offset, byte[] data, IPEndPoint from)
		{
			ReceiveFileManager receiveFileManager;
			lock (receiveFiles) {
				receiveFiles.TryGetValue(md5, out receiveFileManager);
			}
			if (receiveFileManager == null) {
				return;
			}
			if (offset == receiveFileManager.ReceivedLength && !receiveFileManager.Completed) {
				receiveFileManager.Write(data);
				FileReceiveBuffer?.Invoke(this, new FileReceiveBufferEventArgs(receiveFileManager, data.Length));
				if (receiveFileManager.Completed) {
					FileReceiveComplete?.Invoke(this, new FileReceiveEventArgs(receiveFileManager, md5));
				}
			}
			if (offset + data.Length <= receiveFileManager.ReceivedLength) {
				Send(from, Command.Ack, md5, writer => writer.Write(offset));
			}
		}
	}
}

// 代替 UDP 文件传输库 CSharpWin（此处无法获得）的小型可用实现：发送端。
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Threading;

namespace CSharpWin
{
	/// <summary>
	/// 发送文件：提供文件，对方同意后逐块发送，每块确认后再发下一块
	/// </summary>
	public class UdpSendFile : UdpFilePeer
	{
		const int ChunkSize = 8192;
		Dictionary<string, SendFileManager> sendFiles = new Dictionary<string, SendFileManager>();

		public IPEndPoint RemoteEP { get; set; }

		public event FileSendBufferEventHandler FileSendBuffer;
		public event FileSendEventHandler FileSendAccept;
		public event FileSendEventHandler FileSendRefuse;
		public event FileSendEventHandler FileSendCancel;
		public event FileSendEventHandler FileSendComplete;

		public UdpSendFile(string remoteIP, int remotePort, int port) : base(port)
		{
			RemoteEP = new IPEndPoint(IPAddress.Parse(remoteIP), remotePort);
		}

		/// <summary>
		/// 同一 MD5 的文件正在等待或发送时不能再发
		/// </summary>
		public bool CanSend(SendFileManager sendFileManager)
		{
			lock (sendFiles) {
				return !sendFiles.ContainsKey(sendFileManager.MD5);
			}
		}

		public void SendFile(SendFileManager sendFileManager, Image image)
		{
			File.OpenRead(sendFileManager.FileName).Dispose();	// 文件被占用或已删除时在此抛出，由调用方提示
			sendFileManager.Remote = RemoteEP;
			lock (sendFiles) {
				sendFiles[sendFileManager.MD5] = sendFileManager;
			}
			using (MemoryStream stream = new MemoryStream()) {
				image.Save(stream, ImageFormat.Png);
				Send(RemoteEP, Command.Offer, sendFileManager.MD5, writer => {
					writer.Write(sendFileManager.Name);
					writer.Write(sendFileManager.Length);
					writer.Write((int)stream.Length);
					writer.Write(stream.ToArray());
				});
			}
		}

		public void CancelSend(string md5)
		{
			SendFileManager sendFileManager = Remove(md5);
			if (sendFileManager != null) {
				Send(sendFileManager.Remote, Command.Cancel, md5);
			}
		}

		private SendFileManager Remove(string md5)
		{
			lock (sendFiles) {
				SendFileManager sendFileManager;
				if (sendFiles.TryGetValue(md5, out sendFileManager)) {
					sendFiles.Remove(md5);
					sendFileManager.Acknowledged.Set();
				}
				return sendFileManager;
			}
		}

		internal override void Handle(Command command, string md5, BinaryReader reader, IPEndPoint from)
		{
			SendFileManager sendFileManager;
			lock (sendFiles) {
				sendFiles.TryGetValue(md5, out sendFileManager);
			}
			if (sendFileManager == null) {
				return;
			}
			switch (command) {
				case Command.Accept:
					FileSendAccept?.Invoke(this, new FileSendEventArgs(sendFileManager));
					new Thread(() => SendContent(sendFileManager)) { IsBackground = true }.Start();
					break;
				case Command.Ack:
					Interlocked.Exchange(ref sendFileManager.AcknowledgedOffset, reader.ReadInt64());
					sendFileManager.Acknowledged.Set();
					break;
				case Command.Refuse:
					if (Remove(md5) != null) {
						FileSendRefuse?.Invoke(this, new FileSendEventArgs(sendFileManager));
					}
					break;
				case Command.Cancel:
					if (Remove(md5) != null) {
						FileSendCancel?.Invoke(this, new FileSendEventArgs(sendFileManager));
					}
					break;
			}
		}

		private bool IsSending(SendFileManager sendFileManager)
		{
			lock (sendFiles) {
				return !disposed && sendFiles.ContainsKey(sendFileManager.MD5);
			}
		}

		/// <summary>
		/// 逐块发送；未收到确认时每秒重发，直到确认、取消或关闭
		/// </summary>
		private void SendContent(SendFileManager sendFileManager)
		{
			using (FileStream stream = File.OpenRead(sendFileManager.FileName)) {
				byte[] buffer = new byte[ChunkSize];
				long offset = 0;
				do {
					int size = stream.Read(buffer, 0, buffer.Length);
					while (Interlocked.Read(ref sendFileManager.AcknowledgedOffset) != offset) {
						if (!IsSending(sendFileManager)) {
							return;
						}
						Send(sendFileManager.Remote, Command.Data, sendFileManager.MD5, writer => {
							writer.Write(offset);
							writer.Write(size);
							writer.Write(buffer, 0, size);
						});
						sendFileManager.Acknowledged.WaitOne(1000);
					}
					offset += size;
					FileSendBuffer?.Invoke(this, new FileSendBufferEventArgs(sendFileManager, size));
				} while (offset < sendFileManager.Length);
			}
			if (Remove(sendFileManager.MD5) != null) {
				FileSendComplete?.Invoke(this, new FileSendEventArgs(sendFileManager));
			}
		}
	}
}

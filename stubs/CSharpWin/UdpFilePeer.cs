// 代替 UDP 文件传输库 CSharpWin（此处无法获得）的小型可用实现：按聊天窗口的调用写成。
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CSharpWin
{
	enum Command : byte
	{
		Offer,
		Accept,
		Refuse,
		Data,
		Ack,
		Cancel
	}

	/// <summary>
	/// 一个 UDP 端口上的收发：每个包为 命令、文件 MD5、内容
	/// </summary>
	public abstract class UdpFilePeer : IDisposable
	{
		int port;
		UdpClient udpClient;
		protected volatile bool disposed;

		protected UdpFilePeer(int port)
		{
			this.port = port;
		}

		public int Port {
			get { return ((IPEndPoint)udpClient.Client.LocalEndPoint).Port; }
		}

		public void Start()
		{
			udpClient = new UdpClient(port);
			new Thread(Receive) { IsBackground = true }.Start();
		}

		private void Receive()
		{
			while (!disposed) {
				try {
					IPEndPoint from = null;
					BinaryReader reader = new BinaryReader(new MemoryStream(udpClient.Receive(ref from)), Encoding.UTF8);
					Handle((Command)reader.ReadByte(), reader.ReadString(), reader, from);
				} catch (Exception) {
					// 对方端口已关闭（ICMP 不可达）或包不完整：继续接收
				}
			}
		}

		internal abstract void Handle(Command command, string md5, BinaryReader reader, IPEndPoint from);

		internal void Send(IPEndPoint remote, Command command, string md5, Action<BinaryWriter> content = null)
		{
			using (MemoryStream stream = new MemoryStream()) {
				BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8);
				writer.Write((byte)command);
				writer.Write(md5);
				if (content != null) {
					content(writer);
				}
				writer.Flush();
				udpClient.Send(stream.GetBuffer(), (int)stream.Length, remote);
			}
		}

		public void Dispose()
		{
			disposed = true;
			if (udpClient != null) {
				udpClient.Close();
			}
		}
	}
}

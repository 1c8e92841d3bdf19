/*
 * Wraps one UdpClient bound to the given port. Start runs a background loop that passes each
 * datagram and its sender to a callback, Send uses the same socket, and Dispose sets the flag and
 * closes the socket, which ends the loop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Solredex.CC.ChatService
{
	/// <summary>
	/// 收发请求的 UDP 服务：同一端口既接收也发送，回复发往请求的来源
	/// </summary>
	public class NetWorkServer : IDisposable
	{
		UdpClient udpClient;
		volatile bool disposed;

		public NetWorkServer(int port)
		{
			udpClient = new UdpClient(port);
		}

		public int Port {
			get { return ((IPEndPoint)udpClient.Client.LocalEndPoint).Port; }
		}

		/// <summary>
		/// 开始接收，每个数据包连同来源交给 received
		/// </summary>
		public void Start(Action<byte[], IPEndPoint> received)
		{
			new Thread(() => {
				while (!disposed) {
					try {
						IPEndPoint from = null;
						// After Close, the blocking Receive throws and the loop exits on the flag.
						// Other errors, including those thrown by the callback, are only logged,
						// and receiving continues.
						byte[] data = udpClient.Receive(ref from);
						received(data, from);
					} catch (Exception ei) {
						System.Diagnostics.Debug.WriteLine(ei.Message);
					}
				}
			}) { IsBackground = true }.Start();
		}

		public void Send(byte[] data, IPEndPoint ip)
		{
			udpClient.Send(data, data.Length, ip);
		}

		public void Dispose()
		{
			disposed = true;
			udpClient.Close();
		}
	}
}

/*
 * Plain data types passed around the chat code: account info that caches its chat window,
 * activity-state constants, an outgoing buffer with its target endpoint, a serializable
 * file-transfer request carried inside IMRequest messages, and one stored chat record.
 */
using System;
using System.Net;
using Solredex.CC.ChatWindow;

namespace Solredex.CC.MainModel
{
	/// <summary>
	/// 用户（联系人）信息
	/// </summary>
	public class AccountInfoModel
	{
		// object：不含 WPF 类型的字段，模型在没有 WPF 的 Mono 下也能加载（测试）
		object chatWindow;

		public string UserIdentity { get; set; }
		public string RealName { get; set; }
		public int ActiveState { get; set; }
		public IPEndPoint IpAddress { get; set; }
		public bool AvatarFlicker { get; set; }
		public ChatToolWindow ChatWindow {
			get { return (ChatToolWindow)chatWindow; }
			set { chatWindow = value; }
		}
	}

	public static class ActiveStates
	{
		public const int OnLine = 0;
		public const int OffLine = 1;
		public const int Hidden = 2;
	}

	public class SendInfoModel
	{
		public uint ID { get; set; }
		public byte[] Sendbuffer { get; set; }
		public int Size { get; set; }
		public IPEndPoint SendIp { get; set; }
	}

	/// <summary>
	/// 文件传输请求：文件的 MD5 和接收（发送）端口
	/// </summary>
	[Serializable]
	public class FileTransferModel
	{
		public string ID { get; set; }
		public IPEndPoint RemotePoint { get; set; }
	}
}

namespace Solredex.CC.ChatModel
{
	/// <summary>
	/// 一条聊天记录，Message 为序列化后的 IMRequest
	/// </summary>
	public class ChatMessageModel
	{
		public string Account { get; set; }
		public DateTime SendTime { get; set; }
		public byte[] Message { get; set; }
		/// <summary>
		/// Total number of records for the account, filled from the count column that
		/// GetMesCountPage returns.
		/// </summary>
		public int SunCount { get; set; }
	}
}

/*
 * Process-wide shared state: the current user, the UDP server, the unread queue, the tray icon and
 * its timer, and a sequence counter, with a helper that sends a buffer through the shared server.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Solredex.CC.ChatService;
using Solredex.CC.ChatWindow;
using Solredex.CC.MainModel;
using Solredex.CC.Protocol;

namespace Solredex.CC.AppStaticHelper
{
	/// <summary>
	/// 程序的全局数据
	/// </summary>
	public static class AppStaticData
	{
		static int sequence;
		// object：不含 WPF 类型的字段，在没有 WPF 的 Mono 下也能加载（测试）
		static object chatExpression;

		public static AccountInfoModel CurrentUserInfo;
		public static NetWorkServer NetWorkServer;
		public static List<KeyValuePair<string, IMRequest>> UnreadMessageList = new List<KeyValuePair<string, IMRequest>>();
		public static System.Windows.Forms.NotifyIcon NotifyIcon;
		public static System.Windows.Forms.Timer NotifyIconFlicker_Timer;

		/// <summary>
		/// 表情窗口
		/// </summary>
		public static ChatExpressionWindow m_ChatExpression {
			get { return (ChatExpressionWindow)chatExpression; }
			set { chatExpression = value; }
		}

		/// <summary>
		/// 每次读取得到下一个序号
		/// </summary>
		public static uint Sequence {
			// Interlocked.Increment gives concurrent readers distinct values starting at 1; past
			// int.MaxValue the int wraps to int.MinValue, which the uint cast turns into
			// 2147483648.
			get { return (uint)Interlocked.Increment(ref sequence); }
		}

		public static void AddSendList(SendInfoModel sendInfo)
		{
			// Only the first Size bytes of Sendbuffer are sent.
			NetWorkServer.Send(sendInfo.Sendbuffer.Take(sendInfo.Size).ToArray(), sendInfo.SendIp);
		}
	}
}

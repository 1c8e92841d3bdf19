/*
 * Starts a one-contact peer-to-peer chat client from seven command-line arguments. It sets the
 * current user, opens a per-user SQLite history, resolves the contact's IPv4 endpoint, builds the
 * tray icon with its blink timer, and starts a UDP listener. Each received packet is moved to the
 * UI thread and decoded by Receive. Receive hands file-send, file-confirm and shake requests to
 * the contact's chat window, and stores every other request before showing it or queuing it as
 * unread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using Solredex.CC.AppStaticHelper;
using Solredex.CC.ChatModel;
using Solredex.CC.ChatService;
using Solredex.CC.DigitalHelper;
using Solredex.CC.MainModel;
using Solredex.CC.Protocol;
using Solredex.CC.Protocols;

namespace Solredex.CC.ChatWindow
{
	/// <summary>
	/// 程序入口：ChatClient 我的ID 我的名字 我的端口 对方ID 对方名字 对方主机 对方端口
	/// </summary>
	public class App : Application
	{
		static AccountInfoModel contact;
		static ChatMessagesDAL chatMesDal;

		[STAThread]
		public static void Main(string[] args)
		{
			// Indices 0 to 6 are read, so seven arguments are needed; any extra ones are ignored.
			if (args.Length < 7) {
				MessageBox.Show("用法：ChatClient 我的ID 我的名字 我的端口 对方ID 对方名字 对方主机 对方端口", "聊天");
				return;
			}
			// OnExplicitShutdown keeps the process alive after the chat window closes, so the tray
			// icon can reopen it; the tray's exit item calls Shutdown.
			App app = new App() { ShutdownMode = ShutdownMode.OnExplicitShutdown };
			AppStaticData.CurrentUserInfo = new AccountInfoModel() { UserIdentity = args[0], RealName = args[1], ActiveState = ActiveStates.OnLine };

			// Each user ID gets its own folder beside the executable, so two clients started from
			// one folder with different IDs keep separate msg.db files.
			string dataBasePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, args[0]);
			Directory.CreateDirectory(dataBasePath);
			app.Properties["DataBasePath"] = dataBasePath;
			chatMesDal = new ChatMessagesDAL(Path.Combine(dataBasePath, "msg.db"));

			// The address is the first IPv4 address the host name resolves to; First throws if
			// there is none, and int.Parse throws on a non-numeric port.
			contact = new AccountInfoModel() {
				UserIdentity = args[3],
				RealName = args[4],
				ActiveState = ActiveStates.OnLine,
				IpAddress = new IPEndPoint(Dns.GetHostAddresses(args[5]).First(a => a.AddressFamily == AddressFamily.InterNetwork), int.Parse(args[6]))
			};

			AppStaticData.m_ChatExpression = new ChatExpressionWindow();
			AppStaticData.NotifyIcon = new System.Windows.Forms.NotifyIcon() {
				Icon = AppResource.Properties.Resources.Logo,
				Text = args[1],
				Visible = true,
				ContextMenu = new System.Windows.Forms.ContextMenu(new[] { new System.Windows.Forms.MenuItem("退出", (sender, e) => app.Shutdown()) })
			};
			AppStaticData.NotifyIcon.MouseClick += (sender, e) => {
				if (e.Button == System.Windows.Forms.MouseButtons.Left) {
					OpenChatWindow();
				}
			};
			// Each 500 ms tick swaps the tray icon between the logo and null, which makes it
			// blink; Receive starts the timer when a message arrives with no window open.
			AppStaticData.NotifyIconFlicker_Timer = new System.Windows.Forms.Timer() { Interval = 500 };
			AppStaticData.NotifyIconFlicker_Timer.Tick += (sender, e) => {
				AppStaticData.NotifyIcon.Icon = AppStaticData.NotifyIcon.Icon == null ? AppResource.Properties.Resources.Logo : null;
			};

			AppStaticData.NetWorkServer = new NetWorkServer(int.Parse(args[2]));
			// The callback runs on the listener's background thread, so BeginInvoke queues Receive
			// onto the UI thread, where windows and the unread list are touched.
			AppStaticData.NetWorkServer.Start((data, from) => app.Dispatcher.BeginInvoke(new Action(() => Receive(data, from))));
			app.Exit += (sender, e) => {
				AppStaticData.NotifyIcon.Dispose();
				AppStaticData.NetWorkServer.Dispose();
			};

			OpenChatWindow();
			app.Run();
		}

		/// <summary>
		/// 打开（或激活）联系人的聊天窗口
		/// </summary>
		static ChatToolWindow OpenChatWindow()
		{
			// The window is created on first use and cached on the contact; later calls only
			// Activate it.
			if (contact.ChatWindow == null) {
				contact.ChatWindow = new ChatToolWindow() { DataContext = contact };
				contact.ChatWindow.Show();
			}
			contact.ChatWindow.Activate();
			return contact.ChatWindow;
		}

		/// <summary>
		/// 把收到的请求交给聊天窗口
		/// </summary>
		static void Receive(byte[] data, IPEndPoint from)
		{
			// The constructor arguments do not matter here, because Deserialize reads every field
			// from the packet.
			IMRequest request = new IMRequest(0, 0, 0);
			using (MemoryStream stream = new MemoryStream(data)) {
				request.Deserialize(stream);
			}
			// FragmentID picks the handler; text messages carry 0 and fall to default, as does any
			// unknown ID.
			switch (request.FragmentID) {
				case (byte)Fragments.FileSend:
					OpenChatWindow().ReceiverFileInfo((FileTransferModel)P2PHelper.GetBinaryFormatObject(request.Message), from);
					break;
				case (byte)Fragments.HasFileSend:
					OpenChatWindow().ConfirmReceiverFileInfo((FileTransferModel)P2PHelper.GetBinaryFormatObject(request.Message), from);
					break;
				case (byte)Shake.Window:
					OpenChatWindow().WindowShake(request);
					break;
				default:
					// The raw packet bytes are stored, so history rows can be deserialized again
					// as IMRequest.
					chatMesDal.Add(new ChatMessageModel() { Account = request.SendUserIdentity, SendTime = request.SendDateTime, Message = data });
					// With no window open, the request joins the unread list, and both the contact
					// avatar and the tray icon are set to flicker.
					if (contact.ChatWindow != null) {
						contact.ChatWindow.ShowMessage = request;
					} else {
						AppStaticData.UnreadMessageList.Add(new KeyValuePair<string, IMRequest>(request.SendUserIdentity, request));
						contact.AvatarFlicker = true;
						AppStaticData.NotifyIconFlicker_Timer.Start();
					}
					break;
			}
		}
	}
}

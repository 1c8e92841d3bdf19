/*
 * A WPF chat window for one contact, held as an AccountInfoModel in DataContext. It shows incoming
 * messages, sends the editor's RTF as serialized IMRequest packets, stores them in a local message
 * database and pages through that history. It also shakes windows and runs UDP file transfers.
 * Callbacks from udpSendFile and udpReceiveFile are posted to the dispatcher and update
 * FileInfoControl rows in spanel_filelist, each keyed by the file's MD5 in m_ID. An offered file
 * waits in sendFileManagerList until ConfirmReceiverFileInfo receives the peer's receiving
 * endpoint; only then does sending start. Closing the window cancels every row and disposes both
 * UDP objects.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CSharpWin;
using Microsoft.Win32;
using Solredex.CC.AppResource.Properties;
using Solredex.CC.AppStaticHelper;
using Solredex.CC.ChatHelper;
using Solredex.CC.ChatModel;
using Solredex.CC.ChatService;
using Solredex.CC.DigitalHelper;
using Solredex.CC.FontCompleteContorl;
using Solredex.CC.MainModel;
using Solredex.CC.MainWindowContorl;
using Solredex.CC.Protocol;
using Solredex.CC.Protocols;
using Solredex.CC.WindowContorl;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Control = System.Windows.Controls.Control;
using DataFormats = System.Windows.DataFormats;
using FontStyle = System.Drawing.FontStyle;
using Image = System.Windows.Controls.Image;
using TextBox = System.Windows.Controls.TextBox;
using Timer = System.Timers.Timer;
using Version = Solredex.CC.Protocols.Version;

namespace Solredex.CC.ChatWindow
{
	/// <summary>
	/// ChatToolWindow.xaml 的交互逻辑
	/// </summary>
	public partial class ChatToolWindow : BaseMainWindow
	{
		/// <summary>
		/// Font picker created in Loaded and placed in sp_Font; its isUnderscore flag decides the
		/// underline bit of the font sent with each message.
		/// </summary>
		FontControl m_FontControl;
		/// <summary>
		/// Captured in SourceInitialized, so it stays null until the native window exists.
		/// </summary>
		System.Windows.Interop.HwndSource _HwndSource;
		/// <summary>
		/// Assigned only in Loaded, so sending and history paging depend on Loaded having run
		/// first.
		/// </summary>
		ChatMessagesDAL chatMesDal;
		/// <summary>
		/// Indexed by FormatBytes' division count: 0 is B, 3 is GB and 4 is ER; a larger count has
		/// no member and prints as the bare number.
		/// </summary>
		enum Unit {
			B,
			KB,
			MB,
			GB,
			ER
		}

		/// <summary>
		/// History paging state: currentPage 0 is the newest page and higher values go back in
		/// time; totalPage is recomputed on each PageCalculate.
		/// </summary>
		int pageSize;
		int totalPage;
		int currentPage;

		FileTransferManager M_FileTransferManager;
		UdpReceiveFile udpReceiveFile;
		/// <summary>
		/// Files offered to the peer but not yet sent. ShowFileTransmissionControl adds them, and
		/// ConfirmReceiverFileInfo removes each one once SendFile returns, matching by MD5.
		/// </summary>
		List<SendFileManager> sendFileManagerList = new List<SendFileManager>();
		Dictionary<string, ReceiveFileManager> receiveFileManagerList;
		FileTansfersContainer fileTansfersContainer;

		/// <summary>
		/// Hides txt_Prompt three seconds after Promp shows it.
		/// </summary>
		public DispatcherTimer m_PrompTimer;

		/// <summary>
		/// Write-only property that displays a received request. The setter posts to the
		/// application dispatcher, so it may be assigned from any thread. It decodes Message with
		/// the request's own Encode, appends a header with the contact's name and send time plus an
		/// empty paragraph, then loads the decoded text as RTF.
		/// </summary>
		public IMRequest ShowMessage {
			set {
				Application.Current.Dispatcher.BeginInvoke(new Action(() => {
					Grid grid = new Grid();
					WrapPanel sp_text = new WrapPanel();
					sp_text.Margin = new Thickness(3, 3, 3, 3);
					sp_text.Orientation = Orientation.Horizontal;

					// The text is treated as RTF, matching what bnt_Send_Click puts into Message.
					string text = value.Encode.GetString(value.Message);

					using (MemoryStream stream = new MemoryStream()) {
						//  聊天 对话框 窗口
						Paragraph titleParagraph = new Paragraph(new Run() {
							FontSize = 12,
							FontStyle = FontStyles.Normal,
							FontFamily = new System.Windows.Media.FontFamily("宋体"),
                            Foreground = System.Windows.Media.Brushes.DarkGoldenrod,            // 接收者对话内容窗口
							Text = (this.DataContext as AccountInfoModel).RealName + " " + value.SendDateTime.ToString("yyyy-MM-dd HH:mm:ss")
						});
						rtf_ShowText.Document.Blocks.Add(titleParagraph);
						rtf_ShowText.Document.Blocks.Add(new Paragraph());

						using (StreamWriter writer = new StreamWriter(stream)) {
							writer.Write(text);
							// Flush and rewind are needed before Load, or the reader would start
							// at the end of an unwritten stream.
							writer.Flush();
							stream.Seek(0, SeekOrigin.Begin);

							// An empty range at ContentEnd makes Load append after existing
							// content instead of replacing it.
							TextRange range = new TextRange(rtf_ShowText.Document.ContentEnd, rtf_ShowText.Document.ContentEnd);
							range.Load(stream, DataFormats.Rtf);
						}
					}
					this.rtf_ShowText.ScrollToEnd();
				}));
			}
		}

		public ChatToolWindow()
		{
			InitializeComponent();

			pageSize = 30;

			// The hook can only be added here, because HwndSource.FromVisual has no native window
			// to return before SourceInitialized.
			this.SourceInitialized += (sender, e) => {
				 _HwndSource = (System.Windows.Interop.HwndSource)System.Windows.Interop.HwndSource.FromVisual((Visual)sender);
				_HwndSource.AddHook(new System.Windows.Interop.HwndSourceHook(Win32.WindowProc));
			};
			// Caps the size at the primary screen's working area, so maximizing fits that area.
			this.MaxWidth = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Width;
			this.MaxHeight = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height;

			bnt_Minimize.Click += new RoutedEventHandler(bnt_Minimize_Click);
			bnt_Maximize.Click += new RoutedEventHandler(bnt_Maximize_Click);
			this.Closing += ChatToolWindow_Closing;
			this.Closed += ChatToolWindow_Closed;
			bnt_Close.Click += new RoutedEventHandler(bnt_Close_Click);
			this.Loaded += ChatToolWindow_Loaded;

			
			// The sender starts with a loopback placeholder address; ConfirmReceiverFileInfo later
			// sets the real RemoteEP. Its Port is what ShowFileTransmissionControl advertises to
			// the peer. Every handler attached here posts its work through Dispatcher.BeginInvoke,
			// because these events arrive off the UI thread.
			if (udpSendFile == null) {
				udpSendFile = new UdpSendFile("127.0.0.1", 0, 0);
				udpSendFile.FileSendBuffer += new CSharpWin.FileSendBufferEventHandler(udpSendFile_FileSendBuffer);
				udpSendFile.FileSendAccept += new CSharpWin.FileSendEventHandler(udpSendFile_FileSendAccept);
				udpSendFile.FileSendRefuse += new CSharpWin.FileSendEventHandler(udpSendFile_FileSendRefuse);
				udpSendFile.FileSendCancel += new CSharpWin.FileSendEventHandler(udpSendFile_FileSendCancel);
				udpSendFile.FileSendComplete += new CSharpWin.FileSendEventHandler(udpSendFile_FileSendComplete);
				
				udpSendFile.Start();
			}
			
			if (udpReceiveFile == null) {
				// ReceiverFileInfo advertises udpReceiveFile.Port to the sender when replying to
				// an offer.
				udpReceiveFile = new UdpReceiveFile(0);
				udpReceiveFile.RequestSendFile += new CSharpWin.RequestSendFileEventHandler(udpReceiveFile_RequestSendFile);
				udpReceiveFile.FileReceiveBuffer += new CSharpWin.FileReceiveBufferEventHandler(udpReceiveFile_FileReceiveBuffer);
				udpReceiveFile.FileReceiveComplete += new CSharpWin.FileReceiveEventHandler(udpReceiveFile_FileReceiveComplete);
				udpReceiveFile.FileReceiveCancel += new CSharpWin.FileReceiveEventHandler(udpReceiveFile_FileReceiveCancel);

				udpReceiveFile.Start();
			}
		}

		#region 发送文件传输

		UdpSendFile udpSendFile;

		/// <summary>
		/// Adds each reported chunk size to the matching row's progress.
		/// </summary>
		void udpSendFile_FileSendBuffer(object sender, FileSendBufferEventArgs e)
		{
			if (e.SendFileManager != null){
				Dispatcher.BeginInvoke(new Action(() => {
					SetProgressBar(e.SendFileManager.MD5, e.Size);
				}));
			}
		}

		/// <summary>
		/// Sets up the timers, the message database, the font control and the icon, then shows any
		/// messages from this contact that were queued while the window was closed.
		/// </summary>
		private void ChatToolWindow_Loaded(object sender, RoutedEventArgs e)
		{
			AccountInfoModel thisAccount = this.DataContext as AccountInfoModel;
			this.Title = thisAccount.RealName;

			// Thirty-second cooldown: bnt_Shake_Click refuses while it is enabled, and the first
			// tick stops it.
			m_EventShakeTimer = new DispatcherTimer();
			this.m_EventShakeTimer.Tick += ShakeTimer_OnTick;
			this.m_EventShakeTimer.Interval = TimeSpan.FromSeconds(30);

			m_PrompTimer = new DispatcherTimer();
			this.m_PrompTimer.Tick += new EventHandler(m_PrompTimer_Tick);
			this.m_PrompTimer.Interval = TimeSpan.FromSeconds(3);

			// The path is built by string concatenation, so a missing DataBasePath property yields
			// just "\\msg.db".
			chatMesDal = new ChatMessagesDAL("" + (Application.Current.Properties["DataBasePath"]) + "\\msg.db");

			rtf_EditText.Document.LineHeight = 1;
			rtf_ShowText.Document.LineHeight = 1;

			rtf_EditText.Document.Blocks.Clear();
			rtf_ShowText.SetMenuItem(1);
			rtf_EditText.SetMenuItem(2);

			MemoryStream memoryStream = new MemoryStream();
			AppResource.Properties.Resources.Logo.Save(memoryStream);
			ImageConvert.SetWindowIcon(this, memoryStream);

			m_FontControl = new FontControl(rtf_EditText);
			sp_Font.Children.Add(m_FontControl);

			this.rtf_EditText.Focus();

			// Unread entries are keyed by sender identity. The matching ones are displayed in list
			// order and only then removed from the shared list.
			List<KeyValuePair<string, IMRequest>> mrList = AppStaticData.UnreadMessageList
				.FindAll(m => m.Key == thisAccount.UserIdentity);
			
			foreach (var item in mrList) {
				
				ShowMessage = item.Value;
			}

			AppStaticData.UnreadMessageList.RemoveAll(m => m.Key == thisAccount.UserIdentity);

			// The tray icon stops flickering only when no unread messages remain from any contact,
			// not just from this one.
			if (AppStaticData.UnreadMessageList.Count == 0) 
            {
				AppStaticData.NotifyIconFlicker_Timer.Stop();
				AppStaticData.NotifyIcon.Icon = AppResource.Properties.Resources.Logo;
			}

			thisAccount.AvatarFlicker = false;
		}

		/// <summary>
		/// The peer offered a file. This builds a row offering Save, Save As and Refuse. Each
		/// button's Tag holds the same event args, so whichever button is clicked acts on this
		/// exact request. The row's m_ID is the file MD5, which every later lookup (progress,
		/// start, close) matches on.
		/// </summary>
		void udpReceiveFile_RequestSendFile(object sender, RequestSendFileEventArgs e)
		{
			this.Dispatcher.BeginInvoke(new Action(() => {
				FileInfoControl control = new FileInfoControl();
				control.HorizontalAlignment = HorizontalAlignment.Center;
				control.m_ID = e.TraFransfersFileStart.MD5;
				control.Tag = e.Path + "\\" + e.TraFransfersFileStart.FileName;
				control.img_FileIco.Source = ImageConvert.BitmapToImageSource(e.TraFransfersFileStart.Image);
				control.txt_FileName.Text = e.TraFransfersFileStart.FileName;
				control.txt_FileName.ToolTip = e.TraFransfersFileStart.FileName;
				control.txt_FileSize.Text = FormatBytes(e.TraFransfersFileStart.Length, true);
				control.progressBars.Value = 0;
				// The maximum is the length in bytes, so adding each buffer size to TransfersSize
				// fills the bar exactly at the end.
				control.progressBars.Maximum = e.TraFransfersFileStart.Length;
				control.bnt_Save.Visibility = Visibility.Visible;
				control.bnt_Save.Click += new RoutedEventHandler(bnt_Save_Click);
				control.bnt_Save.Tag = e;
				control.bnt_Saveto.Visibility = Visibility.Visible;
				control.bnt_Saveto.Click += new RoutedEventHandler(bnt_Saveto_Click);
				control.bnt_Saveto.Tag = e;
				// Before acceptance this button refuses the offer; accepting swaps it to
				// bnt_CancelReceive_Click.
				control.bnt_Canceled.Click += new RoutedEventHandler(bnt_RefuseReceive_Click);
				control.bnt_Canceled.Tag = e;

				spanel_filelist.Children.Add(control);

				FileRecord();
			}));
		}
		
		/// <summary>
		/// Accept path for a FileTransfersItem: saves into the current working directory and
		/// replaces the item's Tag with a ControlTag, so later handlers see MD5, name and remote IP
		/// instead of the request.
		/// </summary>
		private void fileTransfersItem_Save_Click(object sender, EventArgs e)
		{
			FileTransfersItem s = sender as FileTransfersItem;
			RequestSendFileEventArgs rs = s.Tag as RequestSendFileEventArgs;
			rs.Path = System.Environment.CurrentDirectory;
			InserChatMessage(string.Format("{0} {1}", "同意接收文件", rs.TraFransfersFileStart.FileName));
			ControlTag tag = new ControlTag(rs.TraFransfersFileStart.MD5, rs.TraFransfersFileStart.FileName, rs.RemoteIP);
			s.Tag = tag;
			s.Style = FileTransfersItemStyle.View;
			s.Start();
			udpReceiveFile.AcceptReceive(rs);
		}

		#endregion

		/// <summary>
		/// Stopping here makes the prompt timer fire once per start.
		/// </summary>
		private void m_PrompTimer_Tick(object sender, EventArgs e)
		{
			this.txt_Prompt.Visibility = Visibility.Collapsed;
			this.m_PrompTimer.Stop();
		}

		/// <summary>
		/// The timer is not restarted while running. A second prompt shown 2 seconds after the
		/// first is therefore hidden about 1 second later, when the pending tick fires.
		/// </summary>
		private void Promp(string txt)
		{
			this.txt_Prompt.Text = txt;
			this.txt_Prompt.Visibility = Visibility.Visible;
			if (!this.m_PrompTimer.IsEnabled) {
				this.m_PrompTimer.Start();
			}
		}

		/// <summary>
		/// Converts the editor to RTF, echoes it into the conversation, then clears the editor. If
		/// the contact has a known IP, it also builds an IMRequest, sends it and stores the
		/// serialized bytes as history.
		/// </summary>
		private void bnt_Send_Click(object sender, RoutedEventArgs e)
		{
			TextRange range = new TextRange(rtf_EditText.Document.ContentStart, rtf_EditText.Document.ContentEnd);
			// An image-only message has blocks but no text, so it passes this check.
			if (rtf_EditText.Document.Blocks.Count <= 0 && range.Text.Trim().Length <= 0) {
				Promp("请输入要发送的内容。");
				return;
			}
			// Only trimmed plain-text characters count: 499 passes and 500 is rejected. Embedded
			// images and RTF markup are not measured.
			if (range.Text.Trim().Length >= 500) {
				Promp("您发送的信息内容太长，请分段发送。");

				return;
			}
			using (MemoryStream stream = new MemoryStream()) {
				string rtfString = string.Empty;
				//中间数据流
				range.Save(stream, DataFormats.Rtf);
				stream.Seek(0, SeekOrigin.Begin);
				StreamReader reader = new StreamReader(stream);
				rtfString = reader.ReadToEnd();

				//  聊天 对话框 窗口
				Paragraph titleParagraph = new Paragraph(new Run() {
					FontSize = 12,
					FontStyle = FontStyles.Normal,
					FontFamily = new System.Windows.Media.FontFamily("宋体"),
					Foreground = System.Windows.Media.Brushes.Blue,
					Text = AppStaticData.CurrentUserInfo.RealName + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
				});
				rtf_ShowText.Document.Blocks.Add(titleParagraph);
				rtf_ShowText.Document.Blocks.Add(new Paragraph());

				// Reloads the saved RTF at the end of the conversation box, appending it.
				using (MemoryStream _stream = new MemoryStream()) {
					using (StreamWriter writer = new StreamWriter(_stream)) {
						writer.Write(rtfString);
						writer.Flush();
						_stream.Seek(0, SeekOrigin.Begin);

						TextRange _range = new TextRange(rtf_ShowText.Document.ContentEnd, rtf_ShowText.Document.ContentEnd);
						_range.Load(_stream, DataFormats.Rtf);
					}
				}
				this.rtf_EditText.Document.Blocks.Clear();
				this.rtf_EditText.Focus();
				this.rtf_ShowText.ScrollToEnd();

				AccountInfoModel recivemodel = this.DataContext as AccountInfoModel;
				// Without an IP address the message is only echoed locally; it is neither sent nor
				// stored.
				if (recivemodel.IpAddress != null) {
					uint thisSequence = AppStaticData.Sequence;
					IMRequest mRequest = new IMRequest(Version.V_0001, thisSequence, (byte)Fragments.Message);
					// Reads the shared current-user object under the same lock used by the other
					// readers in this window.
					lock (AppStaticData.CurrentUserInfo) {
						mRequest.SendUserIdentity = AppStaticData.CurrentUserInfo.UserIdentity;
					}
                    // 接收者 UserIdentity
					mRequest.ReceiveUserIdentity = recivemodel.UserIdentity;
					mRequest.SendClientVersion = 187;
					mRequest.SendDateTime = DateTime.Now;
					// Receivers and PageCalculate decode with the request's own Encode, so this
					// choice travels with the message.
					mRequest.Encode = Encoding.Unicode;

                    /* 字体样式 */
					FontStyle fontStyle = System.Drawing.FontStyle.Regular;

					if (this.rtf_EditText.FontWeight == FontWeights.Bold) {
						fontStyle |= System.Drawing.FontStyle.Bold;
					}

					if (this.rtf_EditText.FontStyle == FontStyles.Italic) {
						fontStyle |= System.Drawing.FontStyle.Italic;
					}

					if (m_FontControl.isUnderscore) {
						fontStyle |= System.Drawing.FontStyle.Underline;
					}

					mRequest.FontStyle = new Font(rtf_EditText.FontFamily.Source, (float)rtf_EditText.FontSize, fontStyle, GraphicsUnit.Point);
					mRequest.FontColor = System.Drawing.Color.FromArgb(((SolidColorBrush)this.rtf_EditText.Foreground).Color.A,
						((SolidColorBrush)this.rtf_EditText.Foreground).Color.R,
						((SolidColorBrush)this.rtf_EditText.Foreground).Color.G,
						((SolidColorBrush)this.rtf_EditText.Foreground).Color.B);

                    mRequest.Message = mRequest.Encode.GetBytes(rtfString);    // 将消息内容赋值给 接口请求  Message

					// The whole serialized request, not just the text, is stored, so PageCalculate
					// can deserialize it back. Account is the receiver's identity, which is the
					// key PageCalculate queries by.
					using (MemoryStream send = new MemoryStream()) {
						mRequest.Serialize(send);
						AppStaticData.NetWorkServer.Send(send.ToArray(), recivemodel.IpAddress);

						ChatMessageModel chat = new ChatMessageModel();
						chat.Account = mRequest.ReceiveUserIdentity;
						chat.SendTime = mRequest.SendDateTime;
						chat.Message = send.ToArray();
						chatMesDal.Add(chat);
					}
				}
            }
        }

		private void bnt_Font_Click(object sender, RoutedEventArgs e)
		{
			if (sp_Font.Visibility == Visibility.Collapsed) {
				sp_Font.Visibility = Visibility.Visible;
			} else {
				sp_Font.Visibility = Visibility.Collapsed;
			}
		}

		/// <summary>
		/// Shows and focuses the expression window kept in AppStaticData.
		/// </summary>
		private void bnt_Expression_Click(object sender, RoutedEventArgs e)
		{
			AppStaticData.m_ChatExpression.Show();
			AppStaticData.m_ChatExpression.Activate();
		}

		public DispatcherTimer m_EventShakeTimer;

		/// <summary>
		/// One tick ends the shake cooldown.
		/// </summary>
		private void ShakeTimer_OnTick(object sender, EventArgs e)
		{
			m_EventShakeTimer.Stop();
		}

		/// <summary>
		/// Refuses while the cooldown runs or when the contact is offline, hidden or in state -1.
		/// Otherwise it sends a shake request, starts the cooldown, logs the action and shakes this
		/// window too. Exceptions are only written to debug output.
		/// </summary>
		private void bnt_Shake_Click(object sender, RoutedEventArgs e)
		{
			try 
            {
                // 抖动
                if (this.m_EventShakeTimer.IsEnabled) {
					Promp("我累了，您先抖会！");
					return;
				}

				AccountInfoModel thisAccount = this.DataContext as AccountInfoModel;
				if (thisAccount.ActiveState == -1
					|| thisAccount.ActiveState == ActiveStates.OffLine
					|| thisAccount.ActiveState == ActiveStates.Hidden) {
					Promp("用户不在线或隐身，您不能发送窗口抖动");
					return;
				}
				lock (AppStaticData.CurrentUserInfo) {
					SendTransfer.
						SendiMRequestInfo((byte)Shake.Window, thisAccount,
							string.Format("{0}给您发送了抖动窗口", AppStaticData.CurrentUserInfo.RealName), AppStaticData.NetWorkServer);
				}
				m_EventShakeTimer.Start();
				InserChatMessage(string.Format("您对{0}发送了抖动窗口", thisAccount.RealName));
				// Null skips the text append, so only the motion runs locally.
				WindowShake(null);
			} catch (Exception ei) {
                System.Diagnostics.Debug.WriteLine (ei.Message);
			}
		}

		/// <summary>
		/// 选择图片
		/// </summary>
		private void bnt_SelectImg_Click(object sender, RoutedEventArgs e)
		{
			try {
				OpenFileDialog ofd = new OpenFileDialog();
				ofd.Title = "选择图片";
				ofd.Filter = "图片文件(*.jpg,*.png,*.gif,*.bmp)|*.jpg;*.png;*.gif;*.bmp";
				ofd.FilterIndex = 0;
				ofd.RestoreDirectory = true;
				ofd.Multiselect = false;

				if (ofd.ShowDialog().Value){
					FileInfo fileInfo = new FileInfo(ofd.FileName);
					long fileLength = 5 * 1024 * 1024;
					if (fileInfo.Length > fileLength) {
						Promp("图片文件大小超过5M，请选择传送文件方式发送！");
						return;
					}
					ChatWindowHelper.SelectImageInRichTextBox(rtf_EditText, fileInfo);
				}
			} catch (Exception ei) {
                System.Diagnostics.Debug.WriteLine (ei.Message);
			}
		}

		/// <summary>
		/// 发送文件
		/// </summary>
		private void bnt_SendFile_Click(object sender, RoutedEventArgs e)
		{
			try {
				using (System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog()) {
					ofd.Filter = "所有文件(*.*)|*.*";
					ofd.FilterIndex = 0;
					ofd.RestoreDirectory = true;
					ofd.Multiselect = true;

					if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
						ShowFileTransmissionControl(ofd.FileNames.ToList());
					}
				}
			} catch (Exception ei) {
                System.Diagnostics.Debug.WriteLine (ei.Message);
			}
		}
		/// <summary>
		/// Refusal goes through AcceptReceive with Cancel set to true, then removes the row.
		/// </summary>
		public void bnt_RefuseReceive_Click(object sender, EventArgs e)
		{
			Button s = (Button)sender;
			RequestSendFileEventArgs rs = s.Tag as RequestSendFileEventArgs;
			
			rs.Cancel = true;
			udpReceiveFile.AcceptReceive(rs);

			CloseFileList(rs.TraFransfersFileStart.MD5, "拒绝接收文件");
		}
		/// <summary>
		/// Attached only after acceptance; it aborts the running receive by MD5 and sender IP, then
		/// removes the row.
		/// </summary>
		public void bnt_CancelReceive_Click(object sender, EventArgs e)
		{
			Button s = (Button)sender;
			RequestSendFileEventArgs rs = s.Tag as RequestSendFileEventArgs;
			udpReceiveFile.CancelReceive(rs.TraFransfersFileStart.MD5, rs.RemoteIP);

			CloseFileList(rs.TraFransfersFileStart.MD5, "取消接收文件");
		}

		/// <summary>
		/// 截图
		/// </summary>
		private void bnt_Screenshot_Click(object sender, RoutedEventArgs e)
		{
			ChatWindowHelper.ScreenshotInRichTextBox(rtf_EditText);

		}

		/// <summary>
		/// Reads dropped file paths. Non-file data gives null, and the resulting exception is only
		/// logged.
		/// </summary>
		private void Window_DragOver(object sender, DragEventArgs e)
		{
			try {
				var files = (string[])e.Data.GetData(DataFormats.FileDrop);
				ShowFileTransmissionControl(files.ToList());
			} catch (Exception ei) {
                System.Diagnostics.Debug.WriteLine (ei.Message);
			}
		}

		/// <summary>
		/// Offers files to the contact. Each path that udpSendFile.CanSend accepts is recorded as
		/// pending, gets a row, and a FileSend request carrying its MD5 and our sending port is
		/// queued for the contact's IP. Paths it rejects are skipped without a prompt.
		/// </summary>
		private void ShowFileTransmissionControl(List<string> list)
		{
			AccountInfoModel recivemodel = this.DataContext as AccountInfoModel;
			if (recivemodel.IpAddress == null 
				|| recivemodel.ActiveState == ActiveStates.OffLine || recivemodel.ActiveState == ActiveStates.Hidden) {
				Promp("对方可能不在线，无法传送文件！");
				return;
			}

			// Selects the file-list tab before rows are added.
			tabControl_mes.SelectedIndex = 1;
			foreach (var item in list) {

				SendFileManager sendFileManager = new SendFileManager(item);
				//发送端
				if (udpSendFile.CanSend(sendFileManager)) {
					sendFileManagerList.Add(sendFileManager);
					
					FileInfoControl control = new FileInfoControl();
					control.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
					control.m_ID = sendFileManager.MD5;
					// CloseFileList takes the file name shown in its log message from this Tag.
					control.Tag = sendFileManager.FileName;
					control.img_FileIco.Source = NativeMethods.IconToBitmapSource(System.Drawing.Icon.ExtractAssociatedIcon(item));
					control.txt_FileName.Text = sendFileManager.Name;
					control.txt_FileName.ToolTip = item;
					control.txt_FileSize.Text = FormatBytes(sendFileManager.Length, true);
					control.progressBars.Value = 0;
					control.progressBars.Maximum = sendFileManager.Length;
					control.bnt_Save.Visibility = Visibility.Collapsed;
					control.bnt_Saveto.Visibility = Visibility.Collapsed;
					control.bnt_Canceled.Content = "取消";
					control.bnt_Canceled.Click += new RoutedEventHandler(bnt_Canceled_Click);
					// bnt_Canceled_Click reads the MD5 back from this Tag.
					control.bnt_Canceled.Tag = sendFileManager.MD5;

					spanel_filelist.Children.Add(control);
					FileRecord();

					//文件传输请求
					try {
						FileTransferModel ftm = new FileTransferModel();
                        //客户端接收端口
                        ftm.RemotePoint = new IPEndPoint(IPAddress.Any, udpSendFile.Port);
						ftm.ID = sendFileManager.MD5;


						uint thisSequence = AppStaticData.Sequence;
						IMRequest mRequest = new IMRequest(Version.V_0001, thisSequence, (byte)Fragments.Message);
						// Overrides the Message fragment set by the constructor, so the peer
						// treats the payload as a file offer.
						mRequest.FragmentID = (byte)Fragments.FileSend;  //文件传送
						mRequest.SendUserIdentity = AppStaticData.CurrentUserInfo.UserIdentity;
						mRequest.Message = DigitalHelper.P2PHelper.GetBinaryFormatData(ftm);        // 再序列化 文件类型

						using (MemoryStream send = new MemoryStream()) {
							mRequest.Serialize(send);
							// Queued through AddSendList, keyed by sequence, rather than sent
							// directly like chat messages.
							AppStaticData.AddSendList(new SendInfoModel() { ID = thisSequence, Sendbuffer = send.ToArray(), Size = (int)send.Length, SendIp = recivemodel.IpAddress });
						}
					} catch (Exception) {
					}
				}
            }
        }

		void udpSendFile_FileSendRefuse(object sender, FileSendEventArgs e)
		{
			if (e.SendFileManager != null){
				Dispatcher.BeginInvoke(new Action(() => {
					CloseFileList(e.SendFileManager.MD5, "对方拒绝接收文件");
				}));
			}
		}

		/// <summary>
		/// The peer accepted: start this row's transfer display and log it.
		/// </summary>
		void udpSendFile_FileSendAccept(object sender, FileSendEventArgs e)
		{
			if (e.SendFileManager != null){
				Dispatcher.BeginInvoke(new Action(() => {
					Start(e.SendFileManager.MD5);
					InserChatMessage(string.Format("{0} {1}", "对方同意接收文件", e.SendFileManager.Name));
				}));
			}
		}
		/// <summary>
		/// Cancels an outgoing transfer identified by the MD5 stored in the button Tag, then
		/// removes its row.
		/// </summary>
		public void bnt_Canceled_Click(object sender, RoutedEventArgs e)
		{
			Button button = (Button)sender;
			udpSendFile.CancelSend(DigitalConvert.ToString(button.Tag, ""));

			CloseFileList(DigitalConvert.ToString(button.Tag, ""), "您已经取消发送");
		}
		/// <summary>
		/// Accepts into the current working directory. The matching row's Tag is prefixed with the
		/// path so the completion message and folder link use it. The save buttons are disabled,
		/// and the cancel button switches from refusing to aborting, because the same button serves
		/// both phases. Only then is the receive started.
		/// </summary>
		private void bnt_Save_Click(object sender, RoutedEventArgs e)
		{
			try {
				Button s = (Button)sender;
				RequestSendFileEventArgs rs = s.Tag as RequestSendFileEventArgs;
				rs.Path = System.Environment.CurrentDirectory;

				//将请求加工为回执
				try {
					foreach (FrameworkElement item in spanel_filelist.Children)
					{
						if (item is FileInfoControl) {
							FileInfoControl fileInfoControl = (FileInfoControl)item;
							if (fileInfoControl.m_ID == rs.TraFransfersFileStart.MD5) {
								fileInfoControl.Tag = rs.Path + "\\" + fileInfoControl.Tag;
								fileInfoControl.bnt_Canceled.Content = "取消";
								fileInfoControl.bnt_Save.IsEnabled = false;
								fileInfoControl.bnt_Saveto.IsEnabled = false;
								fileInfoControl.bnt_Canceled.Click -= bnt_RefuseReceive_Click;
								fileInfoControl.bnt_Canceled.Click += bnt_CancelReceive_Click;

								break;
							}
						}
					}
				} catch (Exception){
				}

				Start(rs.TraFransfersFileStart.MD5);
				udpReceiveFile.AcceptReceive(rs);
				InserChatMessage(string.Format("{0} {1}", "同意接收文件", rs.TraFransfersFileStart.FileName));
			} catch {
			}
		}
		/// <summary>
		/// Same acceptance as bnt_Save_Click, with a folder chosen by the user. Only the folder of
		/// the chosen path is used, so a name typed in the dialog does not rename the file. For
		/// "a.pdf" the filter becomes ".pdf文件|*.pdf".
		/// </summary>
		private void bnt_Saveto_Click(object sender, RoutedEventArgs e)
		{
			try {
				Button s = (Button)sender;
				RequestSendFileEventArgs rs = s.Tag as RequestSendFileEventArgs;
				using (System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog()) {
					FileInfo fileInfo = new FileInfo(rs.TraFransfersFileStart.FileName);
					saveFileDialog.AddExtension = true;
					saveFileDialog.OverwritePrompt = true;
					saveFileDialog.Title = "另存为";
					saveFileDialog.Filter = string.Format("{0}文件|*{0}", fileInfo.Extension);
					saveFileDialog.FileName = fileInfo.Name;
					if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
						rs.Path = new FileInfo(saveFileDialog.FileName).DirectoryName;

						//将请求加工为回执
						try {
							foreach (FrameworkElement item in spanel_filelist.Children) {
								if (item is FileInfoControl) {
									FileInfoControl fileInfoControl = (FileInfoControl)item;
									if (fileInfoControl.m_ID == rs.TraFransfersFileStart.MD5) {
										fileInfoControl.Tag = rs.Path + "\\" + fileInfoControl.Tag;
										fileInfoControl.bnt_Canceled.Content = "取消";
										fileInfoControl.bnt_Save.IsEnabled = false;
										fileInfoControl.bnt_Saveto.IsEnabled = false;
										fileInfoControl.bnt_Canceled.Click -= bnt_RefuseReceive_Click;
										fileInfoControl.bnt_Canceled.Click += bnt_CancelReceive_Click;

										break;
									}
								}
							}
						} catch (Exception) {
						}

						Start(rs.TraFransfersFileStart.MD5);
						udpReceiveFile.AcceptReceive(rs);
						InserChatMessage(string.Format("{0} {1}", "同意接收文件", rs.TraFransfersFileStart.FileName));
					}
				}
			} catch (Exception) {
			}
		}

		/// <summary>
		/// Shows the file tab when rows exist and the tab is hidden. The window widens by 90 only
		/// if the history tab is hidden too, because otherwise the panel is already open.
		/// </summary>
		public void FileRecord()
		{
			if (spanel_filelist.Children.Count > 0 && tabItem_filelist.Visibility == Visibility.Collapsed) {
				this.tabControl_mes.SelectedItem = tabItem_filelist;

				if (tabItem_mes.Visibility == Visibility.Collapsed) {
					tabControl_mes.Width = 300;
					grid_guanggao.Visibility = Visibility.Collapsed;
					this.Width += 90;
				}

				tabControl_mes.Visibility = Visibility.Visible;
				tabItem_filelist.Visibility = Visibility.Visible;
			}
		}

		/// <summary>
		/// Undoes FileRecord once the last row is gone. With history open it just switches tabs;
		/// otherwise it removes the 90 pixels FileRecord added.
		/// </summary>
		private void FileRecordClose()
		{
			if (spanel_filelist.Children.Count == 0) {
				if (tabItem_mes.Visibility == Visibility.Visible) {
					this.tabControl_mes.SelectedItem = tabItem_mes;
					tabItem_filelist.Visibility = Visibility.Collapsed;
				}  else {
					this.Width -= 90;
					tabControl_mes.Visibility = Visibility.Collapsed;
					tabItem_filelist.Visibility = Visibility.Collapsed;
					grid_guanggao.Visibility = Visibility.Visible;
				}
			}
		}

		/// <summary>
		/// The row id comes from the receive manager's MD5, or from e.Tag when no manager exists
		/// yet.
		/// </summary>
		void udpReceiveFile_FileReceiveCancel(object sender, FileReceiveEventArgs e)
		{
			this.Dispatcher.BeginInvoke(new Action(() => {
				string id = string.Empty;
				if (e.ReceiveFileManager != null) {
					id = e.ReceiveFileManager.MD5;
				} else {
					id = e.Tag.ToString();
				}
				CloseFileList(id, "对方取消发送文件");
			}));
		}

		//消息记录窗口
		private void bnt_MessageRecord_Click(object sender, RoutedEventArgs e)
		{
			if (tabItem_mes.Visibility == Visibility.Collapsed){
				tabControl_mes.Width = 360;

               	currentPage = 0;
               	PageCalculate();
				grid_guanggao.Visibility = Visibility.Collapsed;
				tabControl_mes.Visibility = Visibility.Visible;
				tabItem_mes.Visibility = Visibility.Visible;
				this.tabControl_mes.SelectedItem = tabItem_mes;

				if (tabItem_filelist.Visibility == Visibility.Visible) {
					this.Width += 120;
				} else {
					this.Width += 210;
				}
				ric_meslist.ScrollToEnd();
            } else {
				if (tabItem_filelist.Visibility == Visibility.Visible) {
					tabControl_mes.Width = 300;
					tabItem_mes.Visibility = Visibility.Collapsed;
					this.tabControl_mes.SelectedItem = tabItem_filelist;
					this.Width -= 120;
				} else {
					grid_guanggao.Visibility = Visibility.Visible;
					tabControl_mes.Visibility = Visibility.Collapsed;
					tabItem_mes.Visibility = Visibility.Collapsed;
					this.Width -= 210;
				}
            }
		}

		/// <summary>
		/// Loads one page of stored messages for this contact. SunCount on the first record is the
		/// total, and pages are its ceiling division: 61 messages give 61 / 30 + 1 = 3 pages. The
		/// box shows totalPage - currentPage, so currentPage 0 reads as page 3 of 3. An empty
		/// result returns early and leaves the previous page and counts in place.
		/// </summary>
		private void PageCalculate()
		{
			AccountInfoModel recivemodel = this.DataContext as AccountInfoModel;
                    
			List<ChatMessageModel> msgCountList = chatMesDal.GetMesCountPage(currentPage, pageSize, recivemodel.UserIdentity);
			if (msgCountList.Count <= 0) {
				return;
			}
               
			totalPage = msgCountList[0].SunCount % pageSize == 0 ? msgCountList[0].SunCount / pageSize : (msgCountList[0].SunCount / pageSize) + 1;
               
			// Reversed so the rows display in the opposite order to how the query returns them.
			msgCountList.Reverse();
			textBox_goto.Text = DigitalConvert.ToString((totalPage - currentPage), "");
			txt_pageindex.Text = string.Format("页/{0}页 ", totalPage);
               
			button_first.IsEnabled = true;
			button_prev.IsEnabled = true;
			button_next.IsEnabled = true;
			button_end.IsEnabled = true;
			// Page 0 is the newest, so "next" and "end" are disabled there; at the oldest page,
			// "first" and "prev" are disabled.
			if (currentPage <= 0) {
				button_next.IsEnabled = false;
				button_end.IsEnabled = false;
			}
			if (currentPage >= totalPage - 1) {
				button_first.IsEnabled = false;
				button_prev.IsEnabled = false;
			}
               
			ric_meslist.Document.Blocks.Clear();
               
			foreach (var msg in msgCountList) {
				using (MemoryStream _send = new MemoryStream(msg.Message)) {
					IMRequest iMRequest = new IMRequest(0, 0, 0);
					iMRequest.Deserialize(_send);
					string realName;
					lock (AppStaticData.CurrentUserInfo) {
						// Names the sender as the current user when identities match, otherwise as
						// the contact.
						realName = (AppStaticData.CurrentUserInfo.UserIdentity == iMRequest.SendUserIdentity) ? AppStaticData.CurrentUserInfo.RealName : recivemodel.RealName;
					}

					TextBlock name = new TextBlock() {
						IsEnabled = false,
						FontSize = 12,
						FontStyle = FontStyles.Normal,
						FontFamily = new System.Windows.Media.FontFamily("宋体"),
						Foreground = System.Windows.Media.Brushes.Blue,
						Text = realName + " " + iMRequest.SendDateTime.ToString("HH:mm:ss")
					};
					ChatWindowHelper.RtbDocumentBlocksAdd(ric_meslist, name);

					TextBlock text = new TextBlock() {
						IsEnabled = false,
						FontSize = iMRequest.FontStyle.Size,
						FontFamily = new System.Windows.Media.FontFamily(iMRequest.FontStyle.Name),
						Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(iMRequest.FontColor.A, iMRequest.FontColor.R, iMRequest.FontColor.G, iMRequest.FontColor.B)),
						FontWeight = iMRequest.FontStyle.Bold ? FontWeights.Bold : FontWeights.Normal,
						FontStyle = iMRequest.FontStyle.Italic ? FontStyles.Italic : FontStyles.Normal,
						TextDecorations = iMRequest.FontStyle.Underline ? TextDecorations.Underline : null,
						Text = new System.Windows.Forms.RichTextBox() { Rtf = iMRequest.Encode.GetString(iMRequest.Message) }.Text,
						TextWrapping=TextWrapping.Wrap
					};
					ChatWindowHelper.RtbDocumentBlocksAdd(ric_meslist, text);
				}
			}
			ric_meslist.ScrollToEnd();
		}

		/// <summary>
		/// Shared by the four paging buttons and switched on the control Name. "first" jumps to the
		/// oldest page, "prev" goes one older, "next" one newer, and "end" returns to the newest.
		/// </summary>
		private void button_prev_Click(object sender, RoutedEventArgs e)
		{
			string tag = ((Button)sender).Name;
               
			switch (tag){
				case "button_first" : 
					currentPage = this.totalPage - 1; 
					break;
               
				case "button_prev" : 
					currentPage = (currentPage < this.totalPage) ? currentPage + 1 : currentPage; 
					break;
               
				case "button_next" : 
					currentPage = (currentPage > 0) ? currentPage - 1 : currentPage; 
					break;
               
				case "button_end" : 
					currentPage = 0; 
					break;
			}
			PageCalculate();
		}

		/// <summary>
		/// The box holds a 1-based page counted from the oldest. With 3 pages, entering 1 gives
		/// currentPage 2 (oldest) and entering 3 gives 0 (newest). Non-numeric text converts to 0
		/// and is rejected, as is anything above totalPage.
		/// </summary>
		private void bnt_Jump_Click(object sender, RoutedEventArgs e)
		{
			int gotoPage = DigitalConvert.ToInt(textBox_goto.Text.Trim(), 0);
			if (gotoPage < 1)
				return;
			if (gotoPage - 1 > this.totalPage - 1)
				return;

			this.currentPage = (this.totalPage - gotoPage);
			PageCalculate();
		}
		// 回话记录查询
		private void datepick_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
		{
			MessageBox.Show(this.datepick.SelectedDate.Value.ToString());
		}

		#region 退出窗体和释放资源声明

		/// <summary>
		/// The peer cancelled receiving: remove the row.
		/// </summary>
		void udpSendFile_FileSendCancel(object sender, FileSendEventArgs e)
		{
			if (e.SendFileManager != null){
				Dispatcher.BeginInvoke(new Action(() => {
					CloseFileList(e.SendFileManager.MD5, "对方取消接收文件");
				}));
			}
		}

		private void bnt_Close_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}



		/// <summary>
		/// Asks for confirmation only while file rows exist; setting Cancel keeps the window open.
		/// </summary>
		void ChatToolWindow_Closing(object sender, CancelEventArgs e)
		{
			// 关闭的瞬间
			if (spanel_filelist.Children.Count > 0) {
				if (MessageBox.Show("正在传输文件，如果关闭聊天窗口将停止文件传输，\n\n是否要关闭聊天窗口？", "警告", System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.OK) {
					e.Cancel = false;
				} else {
					e.Cancel = true;
				}
			}
		}

		/// <summary>
		/// Cancels the rows before disposing the UDP objects, so the cancel handlers still have
		/// live objects to call.
		/// </summary>
		void ChatToolWindow_Closed(object sender, EventArgs e)
		{
			// 关闭窗口， 关闭udpclient
			CloseChatWin();
			if (udpSendFile != null) {
				udpSendFile.Dispose();
			}
			if (udpReceiveFile != null) {
				udpReceiveFile.Dispose();
			}
		}

		/// <summary>
		/// Iterates a copy because each raised click ends in CloseFileList removing that row. The
		/// raised click reaches whichever handler the button currently has: refuse, cancel-receive
		/// or cancel-send. Each cancel is followed by a one-second pause on this thread. Clearing
		/// ChatWindow detaches this window from the account.
		/// </summary>
		private void CloseChatWin()
		{
			try {
				/*释放资源申明*/
				foreach (FrameworkElement item in spanel_filelist.Children.Cast<FrameworkElement>().ToList()) {	// 取消时会从列表中移除，所以遍历副本
					if (item is FileInfoControl) {
						FileInfoControl fileInfoControl = (FileInfoControl)item;
						//发送取消请求
						fileInfoControl.bnt_Canceled.RaiseEvent(new RoutedEventArgs(Button.ClickEvent, fileInfoControl.bnt_Canceled));
						Thread.Sleep(1000);
					}
				}
			} catch (Exception) {
			}
			AccountInfoModel thisAccount = this.DataContext as AccountInfoModel;
			thisAccount.ChatWindow = null;
		}

		#endregion

		private void bnt_Maximize_Click(object sender, RoutedEventArgs e)
		{
			if (this.WindowState == WindowState.Maximized){
				this.WindowState = WindowState.Normal;
			} else {
				this.WindowState = WindowState.Maximized;
			}
		}

		private void bnt_Minimize_Click(object sender, RoutedEventArgs e)
		{
			this.WindowState = WindowState.Minimized;
		}




		/// <summary>
		/// Filters keys to digits; pasting is blocked separately, so the page box only ever gets
		/// typed digits.
		/// </summary>
		private void textBox_goto_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			BasicControlsValidation.TextBoxValidationNumber(sender, e);
		}

		private void textBox_goto_Pasting(object sender, DataObjectPastingEventArgs e)
		{
			e.CancelCommand();
		}

		/// <summary>
		/// Adds each received chunk size to the row's progress.
		/// </summary>
		void udpReceiveFile_FileReceiveBuffer(object sender, FileReceiveBufferEventArgs e)
		{
			this.Dispatcher.BeginInvoke(new Action(() => {
				SetProgressBar(e.ReceiveFileManager.MD5, e.Size);
			}));
		}

		/// <summary>
		/// True adds an "open folder" link below the completion message.
		/// </summary>
		void udpSendFile_FileSendComplete(object sender, FileSendEventArgs e)
		{
			if (e.SendFileManager != null) {
				Dispatcher.BeginInvoke(new Action(() => {

					CloseFileList(e.SendFileManager.MD5, "发送文件完成", true);
				}));
			}
		}

		/// <summary>
		/// Sends on Ctrl+Enter, or when the key arrives as a system key (for example Alt+Enter); a
		/// plain Enter is left to the editor.
		/// </summary>
		private void rtf_EditText_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.SystemKey == Key.Return || (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Return)) {
				bnt_Send_Click(null, null);
			}
		}

        /// <summary>
        /// Replies to a file offer with this window's receiving port, sent as a HasFileSend request
        /// to the given endpoint. The address stays Any; the side that receives this reply fills it
        /// in from where it came.
        /// </summary>
        public void ReceiverFileInfo(FileTransferModel fileTransferModel, IPEndPoint ep) {
            fileTransferModel.RemotePoint = new IPEndPoint(IPAddress.Any, udpReceiveFile.Port);
            uint thisSequence = AppStaticData.Sequence;
            IMRequest mRequest = new IMRequest(Version.V_0001, thisSequence, (byte)Fragments.Message);
            mRequest.FragmentID = (byte)Fragments.HasFileSend;
            mRequest.SendUserIdentity = AppStaticData.CurrentUserInfo.UserIdentity;
            mRequest.Message = P2PHelper.GetBinaryFormatData(fileTransferModel);        // 再序列化 文件类型
            using (MemoryStream send = new MemoryStream()) {
                mRequest.Serialize(send);
                AppStaticData.AddSendList(new SendInfoModel() { ID = thisSequence, Sendbuffer = send.ToArray(), Size = (int)send.Length, SendIp = ep });
            }
            
        }

        /// <summary>
        /// Points udpSendFile at the receiver: the port from the model, the address from ep.
        /// RemoteEP is a single field, so each confirmation redirects the sender. The pending file
        /// is found by MD5; if none matches, as with a repeated confirmation, nothing is sent. A
        /// throwing SendFile removes the row with a failure message and leaves the file pending.
        /// </summary>
        public void ConfirmReceiverFileInfo(FileTransferModel fileTransferModel,IPEndPoint ep) {
            //发送端
            if (udpSendFile != null) {
                //客户端接收端口
                fileTransferModel.RemotePoint.Address = ep.Address;
                udpSendFile.RemoteEP = fileTransferModel.RemotePoint;
                SendFileManager sendFileManager = sendFileManagerList.FirstOrDefault(m => m.MD5 == fileTransferModel.ID);
                if (sendFileManager != null) {
                    try {
                        //发送
                        udpSendFile.SendFile(sendFileManager, SystemIcons.Application.ToBitmap());
                        sendFileManagerList.Remove(sendFileManager);
                    } catch {
                        CloseFileList(fileTransferModel.ID, "发送文件失败");
                    }
                }
            }
        }

		/// <summary>
		/// Starts the first row whose id matches; an unknown id does nothing, and errors are
		/// ignored.
		/// </summary>
		public void Start(string id)
		{
			try {
				foreach (FrameworkElement item in spanel_filelist.Children) {
					if (item is FileInfoControl) {
						FileInfoControl fileInfoControl = (FileInfoControl)item;
						if (fileInfoControl.m_ID == id) {
							fileInfoControl.Start();
                            break;
						}
					}
				}
			} catch (Exception) {
			}
		}
		
		/// <summary>
		/// Progress is cumulative: each call adds Size to the first matching row's TransfersSize.
		/// </summary>
		public void SetProgressBar(string id, int Size)
		{
			try {
				foreach (FrameworkElement item in spanel_filelist.Children) {
					if (item is FileInfoControl) {
						FileInfoControl fileInfoControl = (FileInfoControl)item;
						if (fileInfoControl.m_ID == id) {
							fileInfoControl.TransfersSize += Size;
                            break;
						}
					}
				}
			} catch (Exception) {
			}
        }
		
		void udpReceiveFile_FileReceiveComplete(object sender, FileReceiveEventArgs e)
		{
			this.Dispatcher.BeginInvoke(new Action(() => {
				CloseFileList(e.ReceiveFileManager.MD5, "接收文件完成", true);
			}));
		}

        #region 抖窗口
		/// <summary>
		/// Appends the request's text when one is given, restores a minimized or maximized window,
		/// then starts a 50 ms shake timer. A call during a running shake skips creating a second
		/// timer.
		/// </summary>
		public void WindowShake(IMRequest imRequest)
		{
			try {
				if (imRequest != null) {
					TextBlock fontMessage = new TextBlock() { Text = imRequest.Encode.GetString(imRequest.Message) };
					ChatWindowHelper.RtbDocumentBlocksAdd(this.rtf_ShowText, fontMessage);
					this.rtf_ShowText.ScrollToEnd();
				}

				this.WindowState = WindowState.Normal;
				if (timer_Shake != null && timer_Shake.Enabled)	// 正在抖动，不再另起计时器
					return;
				timer_Shake = new Timer();
				timer_Shake.Interval = 50;
				timer_Shake.Elapsed += new ElapsedEventHandler(timer_Shake_Elapsed);
				timer_Shake.Start();
			} catch (Exception ei) {
                System.Diagnostics.Debug.WriteLine (ei.Message);
			}
		}

		Timer timer_Shake;
		int ShakeCounter = 0;

		/// <summary>
		/// System.Timers ticks arrive off the UI thread, so each move is posted to the dispatcher.
		/// Counter values 0 to 5 give six moves, about 300 ms; the seventh tick resets the counter
		/// and disposes the timer.
		/// </summary>
		private void timer_Shake_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			if (ShakeCounter <= 5){
				Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new ShakeActionHandler(this.WindowShakeAction));
               	ShakeCounter = ShakeCounter + 1;
			} else {
				ShakeCounter = 0;
				timer_Shake.Stop();
				timer_Shake.Dispose();
			}
		}

		delegate void ShakeActionHandler();
		/// <summary>
		/// Offset currently applied to the window, subtracted before each move to recover its
		/// resting position.
		/// </summary>
		int shakeX, shakeY;	// 窗口偏离原位的距离
		/// <summary>
		/// Alternates between moving away and returning. With Left 100 and no offset, a pick of 7
		/// sets Left to 107; the next step computes 107 - 7 = 100 and returns there. Each pick is 0
		/// to 19 pixels on each axis.
		/// </summary>
		private void WindowShakeAction()
		{
			int leftValue = DigitalConvert.ToInt(this.Left, 0) - shakeX;
			int topValue = DigitalConvert.ToInt(this.Top, 0) - shakeY;

			// 一次偏离，下一次回到原位，抖动次数为偶数，最后停在原位
			Random random = new Random();
			bool atRest = shakeX == 0 && shakeY == 0;
			shakeX = atRest ? random.Next(20) : 0;
			shakeY = atRest ? random.Next(20) : 0;
			this.Left = leftValue + shakeX;
			this.Top = topValue + shakeY;
		}

        #endregion

        /// <summary>
        /// Removes a FileTransfersItem through the dispatcher, disposes it and logs the prompt with
        /// the item's text.
        /// </summary>
        public  void CloseFileList(FileTransfersItem item, string PromptMessage, bool isSendiMRequest = false)
        {

            if (item != null)
            {
                Dispatcher.BeginInvoke(new Action<FileTransfersItem>(it => {
                        fileTansfersContainer.RemoveItem(it);
                        it.Dispose();
                        InserChatMessage(string.Format("{0} {1}", PromptMessage, it.Text));

                }), item);
            }
        }
        /// <summary>
        /// Removes the row whose id matches, logs the prompt with its file name and, when the flag
        /// is true, adds an "open folder" link. The break right after Remove is required, because
        /// the foreach is enumerating the same Children collection. An unknown id changes nothing.
        /// </summary>
        public void CloseFileList(string ID, string PromptMessage, bool isSendiMRequest = false)
        {
            try
            {
                AccountInfoModel thisAccount = this.DataContext as AccountInfoModel;
                foreach (FrameworkElement item in spanel_filelist.Children)
                {
                    if (item is FileInfoControl)
                    {
                        FileInfoControl fileInfoControl = (FileInfoControl)item;
                        if (fileInfoControl.m_ID == ID)
                        {
                            spanel_filelist.Children.Remove(fileInfoControl);
                            try
                            {
                                string userfilename = DigitalConvert.ToString(fileInfoControl.Tag, "");
                                FileInfo fileInfo = new FileInfo(userfilename);
                                InserChatMessage(string.Format("{0} {1}", PromptMessage, fileInfo.Name));

                                if (isSendiMRequest) {
                                    //打开文件文件夹
                                    Hyperlink hyper = new Hyperlink(new Run("打开文件夹")) {
                                        Foreground = System.Windows.Media.Brushes.Blue,
                                        Cursor = System.Windows.Input.Cursors.Hand,
                                        Background=System.Windows.Media.Brushes.Transparent
                                    };
                                    hyper.Click += (se, a) => {
                                        // Opens Explorer on the folder derived from the row's Tag
                                        // path.
                                        System.Diagnostics.Process.Start("explorer.exe",fileInfo.DirectoryName);
                                    };

                                    BlockUIContainer message = new BlockUIContainer(new TextBlock(hyper){Margin=new Thickness(5,5,0,10)});
                                    rtf_ShowText.Document.Blocks.Add(message);
                                }
                            }
                            catch
                            {
                            }
                            FileRecordClose();
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

		/// <summary>
		/// Divides by 1024 while the value exceeds 1024: 1536 gives 1.5 with counter 1, so "1.50
		/// KB" under a culture with two decimal digits. Exactly 1024 stays "1024.00 B" because the
		/// test is strict. The non-compact form truncates and omits the space, for example "1KB".
		/// </summary>
		public String FormatBytes(double bytes, bool _compactFormat = true)
		{
			int counter = 0;

			while (bytes > 1024) {
				bytes /= 1024;
				counter++;
			}

			string size = _compactFormat ? bytes.ToString("F") + " " : ((int)bytes).ToString();
			return size + ((Unit)counter).ToString();
		}

		/// <summary>
		/// Appends a plain text line to the conversation and scrolls to it; any failure is ignored.
		/// </summary>
		public void InserChatMessage(string message)
		{
			try {
				TextBlock fontMessage = new TextBlock(){Text = message};

				ChatWindowHelper.RtbDocumentBlocksAdd(this.rtf_ShowText, fontMessage);
				this.rtf_ShowText.ScrollToEnd();
			
			} catch (Exception){
			}
		}
	}
}

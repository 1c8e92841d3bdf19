/*
 * Exercises two chat-service paths: a shake request sent between two NetWorkServers over loopback
 * and decoded back into an IMRequest, and paged history reads from a ChatMessagesDAL on a fresh
 * temporary database file. The static current user is set first because the request's sender
 * identity comes from it, as the SendUserIdentity assertion shows.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Solredex.CC.AppStaticHelper;
using Solredex.CC.ChatHelper;
using Solredex.CC.ChatModel;
using Solredex.CC.ChatService;
using Solredex.CC.MainModel;
using Solredex.CC.Protocol;
using Solredex.CC.Protocols;
using Xunit;

namespace Solredex.CC.Tests
{
	public class ChatServiceTests
	{
		[Fact]
		public void ShakeArrivesAtTheContactsServer()
		{
			AppStaticData.CurrentUserInfo = new AccountInfoModel() { UserIdentity = "1001", RealName = "张三" };
			using (NetWorkServer sender = new NetWorkServer(0))
			using (NetWorkServer receiver = new NetWorkServer(0)) {
				BlockingCollection<Tuple<byte[], IPEndPoint>> received = new BlockingCollection<Tuple<byte[], IPEndPoint>>();
				receiver.Start((data, from) => received.Add(Tuple.Create(data, from)));
				// Both servers were built with port 0, so the bound ports are read back through
				// Port for the contact endpoint and the source check.
				AccountInfoModel contact = new AccountInfoModel() { UserIdentity = "1002", IpAddress = new IPEndPoint(IPAddress.Loopback, receiver.Port) };

				SendTransfer.SendiMRequestInfo((byte)Shake.Window, contact, "张三给您发送了抖动窗口", sender);

				Tuple<byte[], IPEndPoint> datagram;
				// TryTake waits at most five seconds, so a lost datagram fails the test instead of
				// hanging it.
				Assert.True(received.TryTake(out datagram, 5000));
				IMRequest request = new IMRequest(0, 0, 0);
				request.Deserialize(new MemoryStream(datagram.Item1));
				Assert.Equal((byte)Shake.Window, request.FragmentID);
				Assert.Equal("1001", request.SendUserIdentity);
				Assert.Equal("1002", request.ReceiveUserIdentity);
				Assert.Equal("张三给您发送了抖动窗口", request.Encode.GetString(request.Message));
				Assert.Equal(sender.Port, datagram.Item2.Port);
			}
		}

		[Fact]
		public void HistoryPagesOfOneAccountComeNewestFirst()
		{
			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
			ChatMessagesDAL dal = new ChatMessagesDAL(path);
			DateTime start = new DateTime(2026, 12, 1, 9, 0, 0);
			// Inserting out of time order shows that paging sorts by SendTime, not by insertion
			// order.
			foreach (int i in new[] { 2, 0, 4, 1, 3 }) {
				dal.Add(new ChatMessageModel() { Account = "1002", SendTime = start.AddMinutes(i), Message = new byte[] { (byte)i } });
			}
			dal.Add(new ChatMessageModel() { Account = "1003", SendTime = start.AddHours(1), Message = new byte[] { 99 } });

			// The first argument acts as a zero-based page index: the five messages, newest first,
			// split by two into 4,3 | 2,1 | 0, so page 2 holds only the oldest.
			List<ChatMessageModel> newest = dal.GetMesCountPage(0, 2, "1002");
			List<ChatMessageModel> oldest = dal.GetMesCountPage(2, 2, "1002");

			Assert.Equal(new byte[] { 4, 3 }, newest.Select(m => m.Message[0]));
			Assert.Equal(new byte[] { 0 }, oldest.Select(m => m.Message[0]));
			// Every row reports the account's total of five, unaffected by the 1003 message.
			Assert.All(newest.Concat(oldest), m => Assert.Equal(5, m.SunCount));
			Assert.All(newest.Concat(oldest), m => Assert.Equal("1002", m.Account));
			Assert.Equal(start.AddMinutes(4), newest[0].SendTime);
		}
	}
}

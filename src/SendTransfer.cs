/*
 * Builds an IMRequest from the current user to a contact, with a fresh sequence number and a
 * UTF-16 message body. It serializes the request and sends it through the given UDP server to the
 * contact's endpoint.
 */
using System;
using System.IO;
using System.Text;
using Solredex.CC.AppStaticHelper;
using Solredex.CC.ChatService;
using Solredex.CC.MainModel;
using Solredex.CC.Protocol;
using Solredex.CC.Protocols;
using Version = Solredex.CC.Protocols.Version;

namespace Solredex.CC.ChatHelper
{
	public static class SendTransfer
	{
		/// <summary>
		/// 向 receiver 发送一个 FragmentID 为 fragmentId 的请求（如窗口抖动）
		/// </summary>
		public static void SendiMRequestInfo(byte fragmentId, AccountInfoModel receiver, string message, NetWorkServer netWorkServer)
		{
			// The fragment field is fixed to Message; receivers switch on FragmentID, set next.
			// Passing 3 (Shake.Window) makes App.Receive call WindowShake.
			IMRequest mRequest = new IMRequest(Version.V_0001, AppStaticData.Sequence, (byte)Fragments.Message);
			mRequest.FragmentID = fragmentId;
			mRequest.SendUserIdentity = AppStaticData.CurrentUserInfo.UserIdentity;
			mRequest.ReceiveUserIdentity = receiver.UserIdentity;
			mRequest.SendDateTime = DateTime.Now;
			mRequest.Encode = Encoding.Unicode;
			mRequest.Message = mRequest.Encode.GetBytes(message);
			using (MemoryStream send = new MemoryStream()) {
				mRequest.Serialize(send);
				netWorkServer.Send(send.ToArray(), receiver.IpAddress);
			}
		}
	}
}

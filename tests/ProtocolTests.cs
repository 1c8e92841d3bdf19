/*
 * Round-trips IMRequest objects through their own Serialize and Deserialize to check which fields
 * survive. The cases are rich text with font and colour, a shake notice without a font, and a file
 * offer whose message body is a binary-formatted FileTransferModel. A last test pins
 * DigitalConvert.ToInt's fallback and rounding.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using Solredex.CC.DigitalHelper;
using Solredex.CC.MainModel;
using Solredex.CC.Protocol;
using Solredex.CC.Protocols;
using Xunit;
using Version = Solredex.CC.Protocols.Version;

namespace Solredex.CC.Tests
{
	public class ProtocolTests
	{
		internal static IMRequest RoundTrip(IMRequest request)
		{
			// Deserializes from a new stream over a copy of the written bytes, so reading starts
			// at position zero without rewinding the writer's stream.
			using (MemoryStream stream = new MemoryStream()) {
				request.Serialize(stream);
				IMRequest read = new IMRequest(0, 0, 0);
				read.Deserialize(new MemoryStream(stream.ToArray()));
				return read;
			}
		}

		[Fact]
		public void TextMessageAndShakeReadBackEqual()
		{
			IMRequest message = new IMRequest(Version.V_0001, 7, (byte)Fragments.Message) {
				SendUserIdentity = "1001",
				ReceiveUserIdentity = "1002",
				SendClientVersion = 187,
				SendDateTime = new DateTime(2026, 12, 13, 10, 20, 30),
				Encode = Encoding.Unicode,
				FontStyle = new Font(FontFamily.GenericSansSerif, 14f, FontStyle.Bold | FontStyle.Underline, GraphicsUnit.Point),
				FontColor = Color.FromArgb(255, 200, 10, 20)
			};
			message.Message = message.Encode.GetBytes(@"{\rtf1 你好}");
			IMRequest read = RoundTrip(message);
			// The text message never sets FragmentID, and it reads back as 0.
			Assert.Equal(0, read.FragmentID);
			Assert.Equal("1001", read.SendUserIdentity);
			Assert.Equal("1002", read.ReceiveUserIdentity);
			Assert.Equal(187, read.SendClientVersion);
			Assert.Equal(message.SendDateTime, read.SendDateTime);
			Assert.Equal(@"{\rtf1 你好}", read.Encode.GetString(read.Message));
			// A new Font object comes back, so it is compared by name, size and style flags: Bold
			// and Underline set, Italic clear.
			Assert.Equal(message.FontStyle.Name, read.FontStyle.Name);
			Assert.Equal(14f, read.FontStyle.Size);
			Assert.True(read.FontStyle.Bold && read.FontStyle.Underline && !read.FontStyle.Italic);
			// Compared as packed ARGB integers, so only the four channel values count.
			Assert.Equal(message.FontColor.ToArgb(), read.FontColor.ToArgb());

			IMRequest shake = new IMRequest(Version.V_0001, 8, (byte)Fragments.Message) {
				FragmentID = (byte)Shake.Window,
				SendUserIdentity = "1001",
				SendDateTime = message.SendDateTime,
				Encode = Encoding.Unicode,
				Message = Encoding.Unicode.GetBytes("张三给您发送了抖动窗口")
			};
			read = RoundTrip(shake);
			Assert.Equal((byte)Shake.Window, read.FragmentID);
			// A request with no font set reads back a null FontStyle rather than some default
			// font.
			Assert.Null(read.FontStyle);
			Assert.Equal("张三给您发送了抖动窗口", read.Encode.GetString(read.Message));
		}

		[Fact]
		public void FileRequestCarriesItsTransferModel()
		{
			FileTransferModel ftm = new FileTransferModel() { ID = "0CC175B9C0F1B6A831C399E269772661", RemotePoint = new IPEndPoint(new IPAddress(new byte[4]), 40123) };
			IMRequest request = new IMRequest(Version.V_0001, 9, (byte)Fragments.Message) {
				FragmentID = (byte)Fragments.FileSend,
				SendUserIdentity = "1001",
				Message = P2PHelper.GetBinaryFormatData(ftm)
			};
			IMRequest read = RoundTrip(request);
			// The transfer model travels only as the Message bytes, so this passes only if both
			// the binary formatting and the message field round-trip intact.
			FileTransferModel readFtm = (FileTransferModel)P2PHelper.GetBinaryFormatObject(read.Message);
			Assert.Equal((byte)Fragments.FileSend, read.FragmentID);
			Assert.Equal(ftm.ID, readFtm.ID);
			// IPEndPoint equality compares address and port, not object identity.
			Assert.Equal(ftm.RemotePoint, readFtm.RemotePoint);
		}

		[Fact]
		public void PageNumberThatIsNotANumberGivesTheDefault()
		{
			// ToInt returns the given default for non-numeric text and for null, and 300.6 becomes
			// 301, so fractions are rounded rather than truncated.
			Assert.Equal(12, DigitalConvert.ToInt("12", 0));
			Assert.Equal(0, DigitalConvert.ToInt("abc", 0));
			Assert.Equal(0, DigitalConvert.ToInt(null, 0));
			Assert.Equal(301, DigitalConvert.ToInt(300.6, 0));
		}
	}
}

/*
 * Defines the request type codes and the IMRequest packet. Serialize and Deserialize write and
 * read the same fixed sequence of fields through UTF-8 BinaryWriter and BinaryReader, so any
 * change to one must be mirrored in the other.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using Solredex.CC.Protocols;
using Version = Solredex.CC.Protocols.Version;

namespace Solredex.CC.Protocols
{
	public enum Version : byte
	{
		V_0001 = 1
	}

	/// <summary>
	/// 请求类型（FragmentID）；文本消息不设 FragmentID，即 0
	/// </summary>
	public enum Fragments : byte
	{
		Message = 0,
		FileSend = 1,
		HasFileSend = 2
	}

	/// <summary>
	/// Shake.Window is 3, which keeps it clear of the Fragments codes that share the FragmentID
	/// byte.
	/// </summary>
	public enum Shake : byte
	{
		Window = 3
	}
}

namespace Solredex.CC.Protocol
{
	/// <summary>
	/// 消息、抖动、文件请求和聊天记录共用的请求包
	/// </summary>
	public class IMRequest
	{
		Version version;
		uint sequence;
		byte fragment;

		public byte FragmentID { get; set; }
		public string SendUserIdentity { get; set; }
		public string ReceiveUserIdentity { get; set; }
		public int SendClientVersion { get; set; }
		public DateTime SendDateTime { get; set; }
		public Encoding Encode { get; set; }
		public Font FontStyle { get; set; }
		public Color FontColor { get; set; }
		public byte[] Message { get; set; }

		public IMRequest(Version version, uint sequence, byte fragment)
		{
			this.version = version;
			this.sequence = sequence;
			this.fragment = fragment;
		}

		public void Serialize(Stream stream)
		{
			// The writer is not disposed, because disposing it would close the caller's stream;
			// Flush at the end pushes out its buffered bytes.
			BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8);
			writer.Write((byte)version);
			writer.Write(sequence);
			writer.Write(fragment);
			writer.Write(FragmentID);
			// Strings are length-prefixed UTF-8, and null is written as empty, so it reads back as
			// an empty string.
			writer.Write(SendUserIdentity ?? "");
			writer.Write(ReceiveUserIdentity ?? "");
			writer.Write(SendClientVersion);
			// ToBinary keeps the DateTimeKind along with the ticks, and FromBinary restores both.
			writer.Write(SendDateTime.ToBinary());
			// Code page 0 stands for no encoding and reads back as null.
			writer.Write(Encode == null ? 0 : Encode.CodePage);
			// A presence flag comes first; when it is true, the font name, size and style bits
			// follow, and the reader rebuilds the size in points.
			writer.Write(FontStyle != null);
			if (FontStyle != null) {
				writer.Write(FontStyle.Name);
				writer.Write(FontStyle.Size);
				writer.Write((int)FontStyle.Style);
			}
			writer.Write(FontColor.ToArgb());
			byte[] message = Message ?? new byte[0];
			// The int length prefix tells ReadBytes how many bytes follow; a null message is sent
			// as zero bytes and reads back as an empty array.
			writer.Write(message.Length);
			writer.Write(message);
			writer.Flush();
		}

		public void Deserialize(Stream stream)
		{
			BinaryReader reader = new BinaryReader(stream, Encoding.UTF8);
			version = (Version)reader.ReadByte();
			sequence = reader.ReadUInt32();
			fragment = reader.ReadByte();
			FragmentID = reader.ReadByte();
			SendUserIdentity = reader.ReadString();
			ReceiveUserIdentity = reader.ReadString();
			SendClientVersion = reader.ReadInt32();
			SendDateTime = DateTime.FromBinary(reader.ReadInt64());
			int codePage = reader.ReadInt32();
			Encode = codePage == 0 ? null : Encoding.GetEncoding(codePage);
			FontStyle = reader.ReadBoolean() ? new Font(reader.ReadString(), reader.ReadSingle(), (System.Drawing.FontStyle)reader.ReadInt32(), GraphicsUnit.Point) : null;
			FontColor = Color.FromArgb(reader.ReadInt32());
			// If the packet is shorter than the stated length, ReadBytes returns the bytes that
			// remain rather than throwing.
			Message = reader.ReadBytes(reader.ReadInt32());
		}
	}
}

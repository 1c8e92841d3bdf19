/*
 * Turns objects into byte arrays and back with BinaryFormatter, which App.Receive uses for the
 * file-transfer models inside requests. Also holds conversions that fall back to a default on null
 * or on failure.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Solredex.CC.DigitalHelper
{
	public static class P2PHelper
	{
		public static byte[] GetBinaryFormatData(object value)
		{
			using (MemoryStream stream = new MemoryStream()) {
				new BinaryFormatter().Serialize(stream, value);
				return stream.ToArray();
			}
		}

		public static object GetBinaryFormatObject(byte[] data)
		{
			using (MemoryStream stream = new MemoryStream(data)) {
				return new BinaryFormatter().Deserialize(stream);
			}
		}
	}

	public static class DigitalConvert
	{
		public static string ToString(object value, string defaultValue)
		{
			return value == null ? defaultValue : value.ToString();
		}

		public static int ToInt(object value, int defaultValue)
		{
			try {
				// Example: "12" gives 12, while "abc" (FormatException) or a long beyond the int
				// range (OverflowException) gives defaultValue.
				return value == null ? defaultValue : Convert.ToInt32(value);
			} catch (Exception) {
				return defaultValue;
			}
		}
	}
}

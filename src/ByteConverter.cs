/*
 * Converts fixed-size numbers between the host's byte order and big-endian order inside byte
 * buffers that the caller owns. Writers take the host bytes from BitConverter, reverse them on
 * little-endian machines and copy them in at the offset. Readers copy the bytes out, reverse them
 * the same way and decode them with BitConverter. The readers that take a ref index move the
 * caller's cursor past each value, so the fields of a packet can be read one after another.
 */
using System;

namespace Phoenix
{
	/// <summary>
	/// Converts numbers to and from network byte order (most significant byte first), as the
	/// lobby protocol sends them. A Guid goes as its 16 bytes.
	/// </summary>
	public class ByteConverter
	{
		#region To network bytes

		/// <summary>
		/// Reverses the array in place, so it must be a fresh array such as GetBytes returns. The
		/// buffer needs room from offset onward or CopyTo throws. For example, int 258 is 02 01 00
		/// 00 on a little-endian host and is written as 00 01 02 reversed, that is 00 00 01 02.
		/// </summary>
		private static void Put(byte[] bytes, byte[] buffer, int offset)
		{
			if(BitConverter.IsLittleEndian)
				Array.Reverse(bytes);
			bytes.CopyTo(buffer, offset);
		}

		public static void ToNetworkBytes(int value, byte[] buffer, int offset) { Put(BitConverter.GetBytes(value), buffer, offset); }
		public static void ToNetworkBytes(uint value, byte[] buffer, int offset) { Put(BitConverter.GetBytes(value), buffer, offset); }
		public static void ToNetworkBytes(short value, byte[] buffer, int offset) { Put(BitConverter.GetBytes(value), buffer, offset); }
		public static void ToNetworkBytes(ushort value, byte[] buffer, int offset) { Put(BitConverter.GetBytes(value), buffer, offset); }
		public static void ToNetworkBytes(long value, byte[] buffer, int offset) { Put(BitConverter.GetBytes(value), buffer, offset); }
		public static void ToNetworkBytes(ulong value, byte[] buffer, int offset) { Put(BitConverter.GetBytes(value), buffer, offset); }
		/// <summary>
		/// A float or double goes as its 4 or 8 IEEE 754 bytes, reversed like the integers.
		/// </summary>
		public static void ToNetworkBytes(float value, byte[] buffer, int offset) { Put(BitConverter.GetBytes(value), buffer, offset); }
		public static void ToNetworkBytes(double value, byte[] buffer, int offset) { Put(BitConverter.GetBytes(value), buffer, offset); }

		public static void ToNetworkBytes(Guid value, byte[] buffer, int offset)
		{
			// These bytes are not reversed: they stay in Guid.ToByteArray order, which ToGUID
			// reads back with the Guid(byte[]) constructor.
			value.ToByteArray().CopyTo(buffer, offset);
		}

		#endregion

		#region From network bytes

		private static byte[] Get(byte[] buffer, int index, int size)
		{
			// Copies into a new array so that the reversal never changes the caller's buffer.
			// Array.Copy throws if fewer than size bytes follow index.
			byte[] bytes = new byte[size];
			Array.Copy(buffer, index, bytes, 0, size);
			if(BitConverter.IsLittleEndian)
				Array.Reverse(bytes);
			return bytes;
		}

		public static int ToInt32(byte[] buffer, int index) { return BitConverter.ToInt32(Get(buffer, index, 4), 0); }
		public static uint ToUInt32(byte[] buffer, int index) { return BitConverter.ToUInt32(Get(buffer, index, 4), 0); }
		public static short ToInt16(byte[] buffer, int index) { return BitConverter.ToInt16(Get(buffer, index, 2), 0); }
		public static ushort ToUInt16(byte[] buffer, int index) { return BitConverter.ToUInt16(Get(buffer, index, 2), 0); }

		public static int ToInt32(byte[] buffer, ref int index)
		{
			// Moves the cursor first and then reads at the old position. For example, index 10
			// reads bytes 10 to 13 and leaves index at 14.
			index += 4;
			return ToInt32(buffer, index - 4);
		}

		public static short ToInt16(byte[] buffer, ref int index)
		{
			index += 2;
			return ToInt16(buffer, index - 2);
		}

		public static Guid ToGUID(byte[] buffer, ref int index)
		{
			byte[] bytes = new byte[16];
			// Copied without reversal, matching ToNetworkBytes(Guid). Index moves by 16.
			Array.Copy(buffer, index, bytes, 0, 16);
			index += 16;
			return new Guid(bytes);
		}

		#endregion
	}
}

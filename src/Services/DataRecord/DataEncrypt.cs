/*
 * Provides the binary codec shared by the message classes. Subclasses implement PackMessage and
 * UnPackMessage and build their layouts from these helpers. Integers of one, two or three bytes
 * are written big-endian. Float, double, DateTime and bool go through BitConverter in the
 * machine's byte order. Readers return a sentinel instead of throwing when a field would run past
 * the array. Integrity is checked with a one-byte XOR checksum stored right after the bytes it
 * covers.
 */
using System;
using System.Text;

namespace PathRecorder.Services.DataRecord
{
	public abstract class DataEncrypt
	{
		/// <summary>
		/// Reported through UnPackMessage's out parameter; both subclasses return true only
		/// together with SUCCESS.
		/// </summary>
		public enum UnpackResult
		{
			SUCCESS,
			UNEXPECTED_DATA_LENGTH,
			UNSUPPORTED_VERSION,
			INCORRECT_HEADER_CHECKSUM,
			INCORRECT_DATA_CHECKSUM,
			INCORRECT_TOOL_MESSAGE_FORMAT,
			INCORRECT_TOOL_MESSAGE_CHECKSUM,
			UNPACK_FREED_FAILED
		}

		/// <summary>
		/// Field widths in bytes, used to advance the read or write position after each field.
		/// </summary>
		protected const int INT_BE16 = 2;

		protected const int INT_BE24 = 3;

		protected const int FLOAT_BYTES = 4;

		protected const int DOUBLE_BYTES = 8;

		protected const int SERIAL_NUMBER_BYTES = 12;

		protected const int DATETIME_BYTES = 8;

		protected const int VERSION_BYTES = 6;

		/// <summary>
		/// Start offset of header checksums; both subclasses cover their header from byte 0.
		/// </summary>
		protected const int CHECKSUM_BASE = 0;

		public abstract byte[] PackMessage();

		public abstract bool UnPackMessage(byte[] data, out UnpackResult result);

		/// <summary>
		/// Needs count data bytes plus the checksum byte at startIndex + count; a null or shorter
		/// array returns false instead of throwing. Example: bytes 0x12 0x34 followed by 0x26 pass
		/// with count 2, since 0x12 XOR 0x34 = 0x26.
		/// </summary>
		public bool VerifyCheckSum(byte[] data, int startIndex, int count)
		{
			if (data == null || data.Length < startIndex + count + 1)
			{
				return false;
			}
			byte checkSum = 0;
			for (int i = startIndex; i < startIndex + count; i++)
			{
				checkSum = (byte)(checkSum ^ data[i]);
			}
			if ((checkSum & 0xFF) == data[startIndex + count])
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Same XOR as VerifyCheckSum but with no bounds check, so the range must lie inside data;
		/// a zero count gives 0.
		/// </summary>
		public byte CalculateCheckSum(byte[] data, int startIndex, int count)
		{
			byte checkSum = 0;
			for (int i = startIndex; i < startIndex + count; i++)
			{
				checkSum = (byte)(checkSum ^ data[i]);
			}
			return (byte)(checkSum & 0xFF);
		}

		/// <summary>
		/// Reads one unsigned byte (0 to 255); int.MinValue marks a position past the end.
		/// </summary>
		public int Unpack_be8(byte[] InData, int startIndex)
		{
			if (startIndex >= InData.Length)
			{
				return int.MinValue;
			}
			return InData[startIndex];
		}

		public int Unpack_be16(byte[] InData, int startIndex)
		{
			// A value ending on the last byte of the array is read; one that would pass the end
			// reads as int.MinValue.
			if (startIndex + INT_BE16 > InData.Length)
			{
				return int.MinValue;
			}
			// Big-endian, so bytes 0x01 0x02 read as 258.
			return InData[startIndex] << 8 | InData[startIndex + 1];
		}

		/// <summary>
		/// The result is unsigned, 0 to 16777215, so a negative value packed by Pack_be24 comes
		/// back positive: -1 packs as FF FF FF and reads as 16777215.
		/// </summary>
		public int Unpack_be24(byte[] InData, int startIndex)
		{
			if (startIndex + INT_BE24 > InData.Length)
			{
				return int.MinValue;
			}
			return (InData[startIndex] << 8 | InData[startIndex + 1]) << 8 | InData[startIndex + 2];
		}

		/// <summary>
		/// Keeps only the low 8 bits, so 256 packs as 0 and 300 as 44.
		/// </summary>
		public byte[] Pack_be8(int InData)
		{
			return new byte[1]
			{(byte)(InData & 0xFF)};
		}

		/// <summary>
		/// High byte first, so 258 packs as {0x01, 0x02}; bits above the low 16 are dropped.
		/// </summary>
		public byte[] Pack_be16(int InData)
		{
			byte[] outData = new byte[2]
			{
				0,
				(byte)(InData & 0xFF)
			};
			outData[0] = (byte)(InData >> 8 & 0xFF);
			return outData;
		}

		/// <summary>
		/// Keeps the low 24 bits, most significant byte first.
		/// </summary>
		public byte[] Pack_be24(int InData)
		{
			byte[] outData = new byte[3]
			{
				0,
				0,
				(byte)(InData & 0xFF)
			};
			outData[1] = (byte)(InData >> 8 & 0xFF);
			outData[0] = (byte)(InData >> 16 & 0xFF);
			return outData;
		}

		/// <summary>
		/// Unlike the integer readers, BitConverter reads in machine byte order, so on a
		/// little-endian host float fields are little-endian.
		/// </summary>
		public float Unpack_float(byte[] InData, int startIndex)
		{
			if (startIndex + FLOAT_BYTES > InData.Length)
			{
				return float.MinValue;
			}
			return BitConverter.ToSingle(InData, startIndex);
		}

		public byte[] Pack_float(float InData)
		{
			return BitConverter.GetBytes(InData);
		}

		public double Unpack_double(byte[] InData, int startIndex)
		{
			if (startIndex + DOUBLE_BYTES > InData.Length)
			{
				return double.MinValue;
			}
			return BitConverter.ToDouble(InData, startIndex);
		}

		public byte[] Pack_double(double InData)
		{
			return BitConverter.GetBytes(InData);
		}

		/// <summary>
		/// Pack_datetime stores Ticks, which carry no DateTimeKind bits, so FromBinary returns the
		/// same ticks with Kind Unspecified.
		/// </summary>
		public DateTime Unpack_datetime(byte[] InData, int startIndex)
		{
			if (startIndex + DATETIME_BYTES > InData.Length)
			{
				return DateTime.MinValue;
			}
			return DateTime.FromBinary(BitConverter.ToInt64(InData, startIndex));
		}

		public byte[] Pack_datetime(DateTime InData)
		{
			return BitConverter.GetBytes(InData.Ticks);
		}

		/// <summary>
		/// Any nonzero byte reads as true; a position past the end reads as false, the same as a
		/// stored false.
		/// </summary>
		public bool Unpack_bool(byte[] InData, int startIndex)
		{
			if (startIndex >= InData.Length)
			{
				return false;
			}
			return BitConverter.ToBoolean(InData, startIndex);
		}

		/// <summary>
		/// Produces one byte: 1 for true, 0 for false.
		/// </summary>
		public byte[] Pack_bool(bool InData)
		{
			return BitConverter.GetBytes(InData);
		}

		public string Unpack_string(byte[] InData, int startIndex, int count)
		{
			// Returns an empty string when the field would pass the array end.
			if (startIndex + count > InData.Length)
			{
				return "";
			}
			// ASCII decoding keeps zero bytes as '\0' characters and turns bytes above 127 into
			// '?'.
			return Encoding.ASCII.GetString(InData, startIndex, count);
		}

		/// <summary>
		/// The output length equals the string length, with no padding; characters outside ASCII
		/// become '?'.
		/// </summary>
		public byte[] Pack_string(string InData)
		{
			return Encoding.ASCII.GetBytes(InData);
		}
	}
}

using System;
namespace PathRecorder.Common;

/// <summary>
/// base class of data encryption for MARS message
/// </summary>
public abstract class DataEncrypt
{
    /// <summary>
    /// Unpack results.
    /// success indicates that MARS message is successfully unpacked.
    /// The rest indicate unpack operation has stopped due to some reason.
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
        UNPACK_FREED_FAILED,
    }
    #region "Constants define data size"
    protected const int INT_BE16 = 2;
    protected const int INT_BE24 = 3;
    protected const int FLOAT_BYTES = 4;
    protected const int DOUBLE_BYTES = 8;
    protected const int SERIAL_NUMBER_BYTES = 12;
    protected const int DATETIME_BYTES = 8;
    protected const int VERSION_BYTES = 6;
    protected const int CHECKSUM_BASE = 0; //XOR will start from the index of base value.
    #endregion

    /// <summary>
    /// Pack all vector since the save protocol will be applied to each project.
    /// To reduce complexity to project-dependant, all related information within save protocol
    /// (e.g. byte array size, message type) must be defined in each subclass.
    /// </summary>
    /// <returns>A byte array of packed MARS message</returns>
    public abstract byte[] PackMessage();

    /// <summary>
    /// Unpack all vectors and will be called by save protocol applier
    /// </summary>
    /// <param name="data">The received MARS message</param>
    /// <param name="result">Unpack result, shall be reported for abnormal cases</param>
    /// <returns>true if unpack successfully, false otherwise</returns>
    public abstract bool UnPackMessage(byte[] data, out UnpackResult result);

    /// <summary>
    /// XOR all bytes first, then compare with checksum byte
    /// </summary>
    /// <param name="data">The data for calculation</param>
    /// <param name="startIndex">The start index of data buffer</param>
    /// <param name="count">Count of data bytes for calculation</param>
    /// <returns>true, if checksum is correct.
    /// false, if data size belows to startIndex + count or checksum is incorrect</returns>
    public bool VerifyCheckSum(byte[] data, int startIndex, int count)
    {
        // Fails when the buffer cannot hold count data bytes plus the trailing checksum byte; a
        // null buffer also fails here.
        if(data == null || data.Length < (startIndex + count + 1))
        {
            return false;
        }

        byte CheckSum = 0;
        for (int i = startIndex; i < startIndex + count; i++)
        {
            // The checksum is the XOR of bytes startIndex..startIndex+count-1; the expected value
            // sits in the byte right after them.
            CheckSum ^= data[i];
        }

        byte checksum_in_data = (byte)(CheckSum & 0xFF);
        if (checksum_in_data == data[startIndex + count])
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// XOR all data in data buffer.
    /// </summary>
    /// <param name="data">Data which needed to be calculated.</param>
    /// <param name="startIndex">Start of the data bytes index.</param>
    /// <param name="count">The number of data nytes, which needed to be calculated</param>
    /// <returns>calculated checksum result</returns>
    public byte CalculateCheckSum(byte[] data, int startIndex, int count)
    {
        // Plain XOR of the range, so a zero count yields 0. Indexes outside the buffer throw,
        // because no length check is made here.
        byte CheckSum = 0;
        for (int i = startIndex; i < startIndex + count; i++)
        {
            CheckSum ^= data[i];
        }
        return (byte)(CheckSum & 0xFF);
    }

    /// <summary>
    /// Unpack
    /// </summary>
    /// <remarks>Before calling any Unpack<* >function, check length of InData
    /// is enough or not.</remarks>
    public int Unpack_be8(byte[] InData, int startIndex)
    {
        // Out-of-range reads return int.MinValue instead of throwing, so callers cannot tell a
        // short buffer from data unless they check length first.
        if (startIndex >= InData.Length)
        {
            return int.MinValue;
        }
        return (0 | InData[startIndex]);
    }
    public int Unpack_be16(byte[] InData, int startIndex)
    {
        // A value whose last byte is the final byte of the buffer is read; one that would pass
        // the end returns int.MinValue.
        if ((startIndex + INT_BE16) > InData.Length)
        {
            return int.MinValue;
        }
        // Big-endian: bytes 0x01,0x2C give 0x012C = 300.
        return (((0 | InData[startIndex]) << 8) | InData[startIndex + 1]);
    }
    public int Unpack_be24(byte[] InData, int startIndex)
    {
        if ((startIndex + INT_BE24) > InData.Length)
        {
            return int.MinValue;
        }
        // Big-endian over three bytes: 0x01,0x00,0x02 gives 65538.
        return (((((0 | InData[startIndex]) << 8) | InData[startIndex + 1]) << 8) | InData[startIndex+2]);
    }
    public byte[] Pack_be8(int InData)
    {
        // Only the low 8 bits are kept, so 256 packs as 0 and -1 packs as 255.
        byte[] OutData = new byte[] { (byte)(InData & 0xFF) };//byte is unsigned 8bit, so value need to be in range of (0 ~ 255)
        return OutData;

    }
    public byte[] Pack_be16(int InData)
    {
        byte[] OutData = new byte[] { 0, (byte)(InData & 0xFF) };
        OutData[0] = (byte)((InData >> 8) & 0xFF);
        return OutData;
    }
    public byte[] Pack_be24(int InData)
    {
        // Big-endian layout with the high byte first. Bits above 24 are dropped, so 0x1000000
        // packs as 0,0,0.
        byte[] OutData = new byte[] { 0, 0, (byte)(InData & 0xFF) };
        OutData[1] = (byte)((InData >> 8) & 0xFF);
        OutData[0] = (byte)((InData >> 16) & 0xFF);
        return OutData;
    }

    /// <remarks>Before calling any Unpack<* >function, check length of InData
    /// is enough or not.</remarks>
    public float Unpack_float(byte[] InData, int startIndex)
    {
        if ((startIndex + FLOAT_BYTES) > InData.Length)
        {
            return float.MinValue;
        }

        // Float, double, DateTime and bool use BitConverter, which follows host byte order
        // (little-endian on x86/x64), unlike the explicit big-endian integer helpers.
        return BitConverter.ToSingle(InData, startIndex);
    }
    public byte[] Pack_float(float InData)
    {
        return BitConverter.GetBytes(InData);
    }

    /// <remarks>Before calling any Unpack<* >function, check length of InData
    /// is enough or not.</remarks>
    public double Unpack_double(byte[] InData, int startIndex)
    {
        if ((startIndex + DOUBLE_BYTES) > InData.Length)
        {
            return double.MinValue;
        }

        return BitConverter.ToDouble(InData, startIndex);
    }
    public byte[] Pack_double(double InData)
    {
        return BitConverter.GetBytes(InData);
    }

    /// <remarks>Before calling any Unpack<* >function, check length of InData
    /// is enough or not.</remarks>
    public DateTime Unpack_datetime(byte[] InData, int startIndex)
    {
        if ((startIndex + DATETIME_BYTES) > InData.Length)
        {
            return DateTime.MinValue;
        }
        // FromBinary reads the raw Ticks written by Pack_datetime. Ticks carry no Kind bits, so
        // the DateTime comes back with Kind Unspecified.
        return DateTime.FromBinary(BitConverter.ToInt64(InData, startIndex));
    }
    public byte[] Pack_datetime(DateTime InData)
    {
        return BitConverter.GetBytes(InData.Ticks);
    }

    /// <remarks>Before calling any Unpack<* >function, check length of InData
    /// is enough or not.</remarks>
    public bool Unpack_bool(byte[] InData, int startIndex)
    {
        if ((startIndex) >= InData.Length)
        {
            return false;
        }

        return BitConverter.ToBoolean(InData, startIndex);
    }
    public byte[] Pack_bool(bool InData)
    {
        return BitConverter.GetBytes(InData);
    }

    /// <remarks>Before calling any Unpack<* >function, check length of InData
    /// is enough or not.</remarks>
    public string Unpack_string(byte[] InData, int startIndex, int count)
    {
        // ASCII decoding turns any byte above 0x7F into '?'. Zero padding stays in the string as
        // '\0' characters.
        if ((startIndex + count) > InData.Length)
        {
            return "";
        }
        return System.Text.Encoding.ASCII.GetString(InData, startIndex, count);
    }
    public byte[] Pack_string(string InData)
    {
        // Length follows the string, not a fixed field size; callers must fit the result into
        // their slot.
        return System.Text.Encoding.ASCII.GetBytes(InData);
    }

}

/*
 * Encodes and decodes 29-byte FreeD D1 camera-tracking packets. The base class supplies the
 * checksum and 24-bit big-endian helpers, both plain and fixed-point. D1Message keeps its values
 * in fields guarded by range-checked setters, which drop out-of-range input without any error.
 * PackMessage writes the fields at fixed offsets and puts the checksum in the last byte.
 * UnPackMessage checks the length and the checksum before reading any field back, so a rejected
 * packet leaves the previous values in place.
 */
using System;

namespace PathRecorder.Common
{
    public abstract class FreeDMessage
    {
        private readonly MsgType type;
        protected const int FREE_D_D1_PACKET_SIZE = 29;
        protected const int MAX_24BIT = 0x1000000;

        public enum MsgType
        {
            D0, D1, D2, D3, D4, D5, D6, D7, D8, D9, DA, DB, A4, A2,
        }

        public FreeDMessage(MsgType type)
        {
            this.type = type;
        }

        /// <summary>
        /// packet to bytes
        /// </summary>
        /// <returns></returns>
        public abstract byte[] PackMessage();

        /// <summary>
        /// unpack message
        /// </summary>
        /// <param name="data"></param>
        /// <returns>Returns true if the unpacking is successful and the size is the same as the free_d_d1_packet_size. Otherwise, returns false.</returns>
        public abstract bool UnPackMessage(byte[] data);

        /// <summary>
        /// Re-packs the current fields and checks them. For a D1 message, a packed length other
        /// than 29 fails before the checksum is tested.
        /// </summary>
        public bool VerifyCheckSum()
        {
            byte[] packmsg = PackMessage();
            if (type == MsgType.D1 && packmsg.Length != FREE_D_D1_PACKET_SIZE)
            {
                return false;
            }
            return VerifyCheckSum(packmsg);
        }

        /// <summary>
        /// The checksum is 0x40 minus every byte except the last, keeping the low 8 bits. With a
        /// first byte of 0xD1: 0x40 − 0xD1 = −145, and −145 &amp; 0xFF = 0x6F. Across at most 28
        /// bytes the running Int16 stays above −7200, so it cannot overflow.
        /// </summary>
        public bool VerifyCheckSum(byte[] data)
        {
            if (data == null)
                return false;

            const short cal_constant = 0x40;

            Int16 sum = cal_constant;
            for (int i = 0; i < data.Length - 1; i++)
                sum -= data[i];

            if ((sum & 0xFF) == data[data.Length - 1])
                return true;

            return false;
        }

        /// <summary>
        /// Uses the same sum as VerifyCheckSum and skips the last byte, so whatever sits in the
        /// checksum slot does not affect the result.
        /// </summary>
        public byte CalculateCheckSum(byte[] data)
        {
            if (data == null)
                return 0;

            const short cal_constant = 0x40;

            Int16 sum = cal_constant;
            for (int i = 0; i < data.Length - 1; i++)
                sum -= data[i];

            return (byte)(sum & 0xFF);
        }

        /// <summary>
        /// Reads three bytes as an unsigned big-endian value from 0 to 0xFFFFFF. For example, 01 02
        /// 03 gives 0x010203 = 66051. Any other length returns int.MinValue as a sentinel.
        /// </summary>
        public int Unpack_be24(byte[] InData)
        {
            if (InData.Length != 3)
                return int.MinValue;

            int OutData = 0;
            OutData |= InData[0];
            OutData <<= 8;
            OutData |= InData[1];
            OutData <<= 8;
            OutData |= InData[2];
            return OutData;
        }

        /// <summary>
        /// Keeps only the low 24 bits of the input, so −1 packs as FF FF FF and higher bits are
        /// dropped.
        /// </summary>
        public byte[] Pack_be24(int InData)
        {
            byte[] pack_data = new byte[3];
            pack_data[2] = (byte)(InData & 0xFF);
            InData >>= 8;
            pack_data[1] = (byte)(InData & 0xFF);
            InData >>= 8;
            pack_data[0] = (byte)(InData & 0xFF);

            return pack_data;
        }

        public double Unpack_be24_15(byte[] InData)
        {
            if (InData.Length != 3)
                return double.MinValue;

            // Starting from −1 sign-extends the value. After three shifts the top byte is 0xFF,
            // and the check below masks it away when bit 23 is clear. For example, 5A 00 00 gives
            // 5898240 / 32768 = 180, and A6 00 00 gives −5898240 / 32768 = −180.
            int OutData = -1;

            OutData <<= 8;
            OutData |= InData[0];
            OutData <<= 8;
            OutData |= InData[1];
            OutData <<= 8;
            OutData |= InData[2];
            //If this was a negative number, that means the range was 1111 1000 .... and doing an OR on it will 
            //ensure that anything over 24 bit ffff ff block gets properly converted to negative.
            if ((OutData & 0x800000) != 0x800000)
            {
                OutData = OutData & 0xFFFFFF;
            }

            return (double)OutData / 32768;
        }

        /// <summary>
        /// The cast truncates toward zero, so steps are 1/32768. For example, 180 × 32768 = 5898240
        /// packs as 5A 00 00.
        /// </summary>
        public byte[] Pack_be24_15(double InData)
        {
            return Pack_be24((int)(InData * 32768));
        }

        public double Unpack_be24_6(byte[] InData)
        {
            if (InData.Length != 3)
                return double.MinValue;

            int OutData = -1;
            OutData <<= 8;
            OutData |= InData[0];
            OutData <<= 8;
            OutData |= InData[1];
            OutData <<= 8;
            OutData |= InData[2];

            //If this was a negative number, that means the range was 1111 1000 .... and doing an OR on it will 
            //ensure that anything over 24 bit ffff ff block gets properly converted to negative.
            if ((OutData & 0x800000) != 0x800000)
            {
                OutData = OutData & 0xFFFFFF;
            }

            // Six fraction bits: 00 00 40 = 1. The signed range is −2^23 / 64 = −131072 up to, but
            // not including, 131072: the bounds used by SetX, SetY and SetZ.
            return (double)OutData / 64;
        }

        /// <summary>
        /// The cast truncates toward zero, so values go in steps of 1/64. For example, 1.5 becomes
        /// 96, packed as 00 00 60, and 0.01 becomes 0.
        /// </summary>
        public byte[] Pack_be24_6(double InData)
        {
            return Pack_be24((int)(InData * 64));
        }
    }

    public class D1Message : FreeDMessage
    {
        private byte ID;
        private double Pan;
        private double Tilt;
        private double Roll;
        private double X;
        private double Y;
        private double Z;
        private int Zoom;
        private int Focus;
        private byte[] Spare;
        /// <summary>
        /// A reusable packing buffer. PackMessage overwrites it on every call and hands out a copy.
        /// </summary>
        private byte[] MessageData;

        public D1Message() : base(MsgType.D1)
        {
            Spare = new byte[2];
            MessageData = new byte[FREE_D_D1_PACKET_SIZE];
        }

        /// <summary>
        /// Layout: type 0xD1 at 0, ID at 1, pan, tilt and roll at 2, 5 and 8, X, Y and Z at 11, 14
        /// and 17, zoom at 20, focus at 23, spare bytes at 26–27, checksum at 28. Clearing first
        /// means no stale bytes from an earlier call remain.
        /// </summary>
        public override byte[] PackMessage()
        {
            if (MessageData == null)
                MessageData = new byte[FREE_D_D1_PACKET_SIZE];
            Array.Clear(MessageData, 0, MessageData.Length);

            MessageData[0] = 0xD1;

            MessageData[1] = ID;

            Pack_be24_15(Pan).CopyTo(MessageData, 2);
            Pack_be24_15(Tilt).CopyTo(MessageData, 5);
            Pack_be24_15(Roll).CopyTo(MessageData, 8);

            Pack_be24_6(X).CopyTo(MessageData, 11);
            Pack_be24_6(Y).CopyTo(MessageData, 14);
            Pack_be24_6(Z).CopyTo(MessageData, 17);

            Pack_be24(Zoom).CopyTo(MessageData, 20);
            Pack_be24(Focus).CopyTo(MessageData, 23);

            MessageData[26] = Spare[0];
            MessageData[27] = Spare[1];

            // CalculateCheckSum skips the last byte, so the zero that Array.Clear left in slot 28
            // does not affect the sum.
            MessageData[28] = CalculateCheckSum(MessageData);

            // Returning a clone keeps later packs from changing an array the caller already holds.
            return (byte[])MessageData.Clone();
        }

        public override bool UnPackMessage(byte[] data)
        {
            if (data.Length != FREE_D_D1_PACKET_SIZE)
                return false;
            if (!VerifyCheckSum(data))
                return false;

            ID = data[1];

            // C# evaluates array initializer elements left to right, so each index++ takes the
            // next byte in order, and index ends at 28 after the spare bytes.
            int index = 2;
            Pan = Unpack_be24_15(new byte[] { data[index++], data[index++], data[index++] });
            Tilt = Unpack_be24_15(new byte[] { data[index++], data[index++], data[index++] });
            Roll = Unpack_be24_15(new byte[] { data[index++], data[index++], data[index++] });

            X = Unpack_be24_6(new byte[] { data[index++], data[index++], data[index++] });
            Y = Unpack_be24_6(new byte[] { data[index++], data[index++], data[index++] });
            Z = Unpack_be24_6(new byte[] { data[index++], data[index++], data[index++] });
            Zoom = Unpack_be24(new byte[] { data[index++], data[index++], data[index++] });
            Focus = Unpack_be24(new byte[] { data[index++], data[index++], data[index++] });

            Spare[0] = data[index++];
            Spare[1] = data[index++];

            return true;
        }

        /// <summary>
        /// Values outside 0–255 are ignored and the previous ID is kept.
        /// </summary>
        public void SetID(int ID)
        {
            if (ID > 255 || ID < 0)
                return;

            this.ID = (byte)ID;
        }

        public int GetID()
        {
            return ID;
        }

        /// <summary>
        /// The range is inclusive at both ends, so ±180 is accepted. Anything outside it leaves Pan
        /// unchanged.
        /// </summary>
        public void SetPan(double Pan)
        {
            if (Pan > 180 || Pan < -180)
                return;

            this.Pan = Pan;
        }

        public double GetPan()
        {
            return Pan;
        }

        public void SetTilt(double Tilt)
        {
            if (Tilt > 90 || Tilt < -90)
                return;

            this.Tilt = Tilt;
        }

        public double GetTilt()
        {
            return Tilt;
        }

        public void SetRoll(double Roll)
        {
            if (Roll > 180 || Roll < -180)
                return;

            this.Roll = Roll;
        }

        public double GetRoll()
        {
            return Roll;
        }

        /// <summary>
        /// The half-open range matches what Pack_be24_6 can encode: 131072 × 64 = 2^23 would not
        /// fit the signed 24 bits.
        /// </summary>
        public void SetX(double X)
        {
            if (X >= 131072 || X < -131072)
                return;

            this.X = X;
        }

        public double GetX()
        {
            return X;
        }

        public void SetY(double Y)
        {
            if (Y >= 131072 || Y < -131072)
                return;

            this.Y = Y;
        }

        public double GetY()
        {
            return Y;
        }

        public void SetZ(double Z)
        {
            if (Z >= 131072 || Z < -131072)
                return;

            this.Z = Z;
        }

        public double GetZ()
        {
            return Z;
        }

        /// <summary>
        /// Zoom is unsigned, so 0 up to 0xFFFFFF is accepted and negative values are ignored.
        /// </summary>
        public void SetZoom(int Zoom)
        {
            if (Zoom >= MAX_24BIT || Zoom < 0)
                return;

            this.Zoom = Zoom;
        }

        public int GetZoom()
        {
            return Zoom;
        }

        public void SetFocus(int Focus)
        {
            if (Focus >= MAX_24BIT || Focus < 0)
                return;

            this.Focus = Focus;
        }

        public int GetFocus()
        {
            return Focus;
        }

        /// <summary>
        /// Each axis is checked on its own, so one out-of-range value is dropped while the other
        /// two are still set.
        /// </summary>
        public void SetXYZ(double X, double Y, double Z)
        {
            SetX(X); SetY(Y); SetZ(Z);
        }

        public void SetPanTiltRoll(double Pan, double Tilt, double Roll)
        {
            SetPan(Pan);
            SetTilt(Tilt);
            SetRoll(Roll);
        }

        /// <summary>
        /// Keeps the caller's array itself, so later changes to it show up in the next PackMessage.
        /// A length other than 2 is ignored.
        /// </summary>
        public void SetSpare(byte[] Spare)
        {
            if (Spare.Length != 2)
                return;

            this.Spare = Spare;
        }

        public byte[] GetSpare()
        {
            return (byte[])Spare.Clone();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
namespace PathRecorder.Common;

/// <summary>
/// This class handle the MARS data message with defined save protocol
/// </summary>
class MarsMessage : DataEncrypt
{
    /* MARS message format configurations */
    private readonly Version MARS_MSG_FORMAT_VER = new Version(0, 1, 0, 0);

    /// <summary>
    /// Header checksum covers bytes 0..30, and byte 31 holds that checksum, which gives
    /// MESSAGE_HEADER_SIZE of 32.
    /// </summary>
    protected const int MESSAGE_HEADER_VER1 = 31;
    /// <summary>
    /// Per-tracker record: 8 timestamp + 12 serial + 1 status + 56 pose + 1 coordinate + 3×(1+3)
    /// lens + 1 port = 91 bytes.
    /// </summary>
    protected const int EACH_DEVICE_INFO_SIZE_VER1 = 91;
    /// <summary>
    /// Byte 30 is the tracker count, the last byte before the header checksum.
    /// </summary>
    protected const int NUM_DEVICES_POS_VER1 = 30;

    public const int MESSAGE_HEADER_SIZE = 32;
    protected const int HEADER_CHECKSUM_SIZE = 1;
    protected const int DATA_CHECKSUM_SIZE = 1;

    //For logging info and error messages.
    const string TAG = "MarsMessage";
    LoggerAPI logger = new LoggerAPI(TAG);

    /// <summary>
    /// The packed message is stored in this array
    /// </summary>
    byte[] MessageData;

    /// <summary>
    /// This object will be described by the MARS message
    /// </summary>
    TrackerData mTrackerData;

    private class MessageFormat
    {
        public int message_header { get; set; }
        public int each_device_info_size { get; set; }
        public int num_devices_pos { get; set; }
    }

    public MarsMessage(int versionMajor = 0, int versionMinor = 0, int versionBuild = 0, int versionRevision = 0)
    {
        MessageData = new byte[MESSAGE_HEADER_SIZE];
        mTrackerData = new TrackerData(versionMajor, versionMinor, versionBuild, versionRevision);
    }

    public override byte[] PackMessage()
    {
        int MessageLength;

        // With no trackers the message is only the 32-byte header, with no data checksum byte. For
        // 2 trackers the length is 32 + 2×91 + 1 = 215.
        if (mTrackerData.trackers.Count > 0)
        {
            /* MESSAGE_HEADER_SIZE */
            /* Total device data length + data checksum */
            MessageLength = MESSAGE_HEADER_SIZE + (mTrackerData.trackers.Count * EACH_DEVICE_INFO_SIZE_VER1) + DATA_CHECKSUM_SIZE;
        }
        else
        {
            MessageLength = MESSAGE_HEADER_SIZE;
        }

        if (MessageData.Length != MessageLength)
        {
            MessageData = new byte[MessageLength];
        }

        // Zeroing the buffer matters because the serial field is padded with zeros when the string
        // is shorter than 12 bytes.
        Array.Clear(MessageData, 0, MessageData.Length);

        int start_index = 0;

        // If an exception is caught here, it is logged and the partly filled buffer is still
        // returned.
        try
        {
            /* MARS message format version */
            Version MarsMessageFormatVer = MARS_MSG_FORMAT_VER;
            Pack_be8(MarsMessageFormatVer.Major).CopyTo(MessageData, start_index++);
            Pack_be8(MarsMessageFormatVer.Minor).CopyTo(MessageData, start_index++);

            // Header layout: 6-byte format version, 6-byte tracker version, function at 12, ts at
            // 13–20, denominator at 21, numerator at 22–25, timecode at 26–29, count at 30.
            Pack_be16(MarsMessageFormatVer.Build).CopyTo(MessageData, start_index);
            start_index += INT_BE16;

            Pack_be16(MarsMessageFormatVer.Revision).CopyTo(MessageData, start_index);
            start_index += INT_BE16;


            /* MARS version number */
            Pack_be8(mTrackerData.VersionMajor).CopyTo(MessageData, start_index++);
            Pack_be8(mTrackerData.VersionMinor).CopyTo(MessageData, start_index++);

            /*
             * Due to the data protocol was designed, the version number in tracking 
             * service side may not be used.
             */
            Pack_be16(mTrackerData.VersionBuild).CopyTo(MessageData, start_index);
            start_index += INT_BE16;

            /*
             * Due to the data protocol was designed, the version number in tracking 
             * service side may not be used.
             */
            Pack_be16(mTrackerData.VersionRevision).CopyTo(MessageData, start_index);
            start_index += INT_BE16;


            /*
             * Original MARS function. 
             * Due to the design of data protocol and restriction of available bytes
             * this can only used for mode transition. Since mode is defined by hardware
             * this shall be smaller than two bytes.
             * Besides, the values sent from the UI shall not be affected here, like enRecMode
             */
            Pack_be8(mTrackerData.function).CopyTo(MessageData, start_index++);

            /* Timestamp of MARS frame grabbed at Tracking PC */
            Pack_double(mTrackerData.timing.ts).CopyTo(MessageData, start_index);
            start_index += DOUBLE_BYTES;

            /*
             * Frame rate: denator/ numerator.
             * To save size in byte array, use denator and float type numerator.
             */
            Pack_be8(mTrackerData.timing.fr.denominator).CopyTo(MessageData, start_index++);
            Pack_float((float)mTrackerData.timing.fr.numerator).CopyTo(MessageData, start_index);
            start_index += FLOAT_BYTES;

            /* Timecode */
            Pack_be8(mTrackerData.timing.tc.hh).CopyTo(MessageData, start_index++);
            Pack_be8(mTrackerData.timing.tc.mm).CopyTo(MessageData, start_index++);
            Pack_be8(mTrackerData.timing.tc.ss).CopyTo(MessageData, start_index++);
            Pack_be8(mTrackerData.timing.tc.frame).CopyTo(MessageData, start_index++);

            /* Numbers of tracker data in MARS message 0x00 ~ 0xFF. */
            Pack_be8(mTrackerData.trackers.Count).CopyTo(MessageData, start_index++);

            /* Calculate messaege header XOR Checksum */
            MessageData[start_index++] = CalculateCheckSum(MessageData, CHECKSUM_BASE, MESSAGE_HEADER_VER1);

            /* Message body part */
            if (mTrackerData.trackers.Count > 0)
            {
                for (int i = 0; i < mTrackerData.trackers.Count; i++)
                {
                    /* The value of timestamp is volatile */
                    Pack_datetime(mTrackerData.trackers[i].timestamp).CopyTo(MessageData, start_index);
                    start_index += DATETIME_BYTES;

                    /* The serial number of tracking device. */
                    Pack_string(mTrackerData.trackers[i].serial).CopyTo(MessageData, start_index);
                    start_index += SERIAL_NUMBER_BYTES;

                    /* The status of tracking device */
                    Pack_be8(mTrackerData.trackers[i].status).CopyTo(MessageData, start_index++);

                    /* Translation (double): x, y, z, and follow the same unit as D1 module */
                    Pack_double(mTrackerData.trackers[i].Tx).CopyTo(MessageData, start_index);
                    start_index += DOUBLE_BYTES;

                    Pack_double(mTrackerData.trackers[i].Ty).CopyTo(MessageData, start_index);
                    start_index += DOUBLE_BYTES;

                    Pack_double(mTrackerData.trackers[i].Tz).CopyTo(MessageData, start_index);
                    start_index += DOUBLE_BYTES;

                    /* Rotation (quaternion): (double) x , y , z , w */
                    Pack_double(mTrackerData.trackers[i].Rx).CopyTo(MessageData, start_index);
                    start_index += DOUBLE_BYTES;

                    Pack_double(mTrackerData.trackers[i].Ry).CopyTo(MessageData, start_index);
                    start_index += DOUBLE_BYTES;

                    Pack_double(mTrackerData.trackers[i].Rz).CopyTo(MessageData, start_index);
                    start_index += DOUBLE_BYTES;

                    Pack_double(mTrackerData.trackers[i].Rw).CopyTo(MessageData, start_index);
                    start_index += DOUBLE_BYTES;

                    Pack_be8((int)mTrackerData.trackers[i].coordinate).CopyTo(MessageData, start_index++);

                    /* Zoom, focus, and iris which are encoder values */
                    Pack_bool(mTrackerData.trackers[i].bFocus).CopyTo(MessageData, start_index++);
                    // Lens values must fit in 24 bits; higher bits are dropped.
                    Pack_be24(mTrackerData.trackers[i].Focus).CopyTo(MessageData, start_index);
                    start_index += INT_BE24;

                    Pack_bool(mTrackerData.trackers[i].bZoom).CopyTo(MessageData, start_index++);
                    Pack_be24(mTrackerData.trackers[i].Zoom).CopyTo(MessageData, start_index);
                    start_index += INT_BE24;

                    Pack_bool(mTrackerData.trackers[i].bIris).CopyTo(MessageData, start_index++);
                    Pack_be24(mTrackerData.trackers[i].Iris).CopyTo(MessageData, start_index);
                    start_index += INT_BE24;

                    /* Used 1 byte for USB port of Port id */
                    Pack_be8((int)mTrackerData.trackers[i].PortId).CopyTo(MessageData, start_index++);
                }


                /* Calculate data checksum */
                MessageData[start_index] = CalculateCheckSum(MessageData, MESSAGE_HEADER_SIZE,
                                    mTrackerData.trackers.Count * EACH_DEVICE_INFO_SIZE_VER1);


            }
        }
        #region "Exceptions"
        catch (Exception ex)
        {
            logger.WriteLine(LoggerLevel.ERROR, 
                $"Failed to packing mars message with exception : {ex.ToString()}");
        }
        #endregion

        // A copy is returned, so callers never alias the reused internal buffer.
        return (byte[])MessageData.Clone();
    }


    public override bool UnPackMessage(byte[] data, out UnpackResult result)
    {
        Version dataFormatVer;
        MessageFormat messageFormat = new MessageFormat();

        int start_index = 0;

        // Six bytes are enough to read the format version. Unpack_be16 rejects its last field
        // unless a seventh byte exists, so the revision still needs it.
        if(data.Length < 6)
        {
            result = UnpackResult.UNEXPECTED_DATA_LENGTH;
            return false;
        }

        int major = Unpack_be8(data, start_index++);
        int minor = Unpack_be8(data, start_index++);
        int build = Unpack_be16(data,start_index);
        start_index += INT_BE16;
        int revision = Unpack_be16(data, start_index);
        start_index += INT_BE16;

        dataFormatVer = Version.Parse($"{major}.{minor}.{build}.{revision}");
        Version supportedVer = MARS_MSG_FORMAT_VER;
        if (dataFormatVer > supportedVer)
        {
            result = UnpackResult.UNSUPPORTED_VERSION;
            return false;
        }
        else
        {
            // Older versions get no format sizes here, so the fields stay 0 and only the later
            // length and checksum checks reject them.
            if (dataFormatVer == supportedVer)
            {
                // this is the version we currently support
                messageFormat.message_header = MESSAGE_HEADER_VER1;
                messageFormat.each_device_info_size = EACH_DEVICE_INFO_SIZE_VER1;
                messageFormat.num_devices_pos = NUM_DEVICES_POS_VER1;
            }
        }

        // A byte is never negative, so only the length check can fail. It ensures the header and
        // its checksum byte are present.
        if (data.Length < messageFormat.message_header + 1 /* XOR checksum */ 
            || data[messageFormat.num_devices_pos] < 0)
        {
            result = UnpackResult.UNEXPECTED_DATA_LENGTH;
            return false;
        }

        /* Checksum of Mars message header */
        if (!VerifyCheckSum(data, CHECKSUM_BASE, messageFormat.message_header))
        {
            result = UnpackResult.INCORRECT_HEADER_CHECKSUM;
            return false;
        }

        int DevicesNum = data[messageFormat.num_devices_pos];

        if (DevicesNum > 0)
        {
            /* Check remaining bytes which shall equal to 
             * each_device_info_size * DevicesNum + DATA_CHECKSUM_SIZE
             */
            if (data.Length != messageFormat.message_header + 1 +
                (messageFormat.each_device_info_size * DevicesNum) + 1)
            {
                result = UnpackResult.UNEXPECTED_DATA_LENGTH;
                return false;
            }

            /* Checksum of Mars message data */
            if (!VerifyCheckSum(data, messageFormat.message_header + 1,
                                (DevicesNum * messageFormat.each_device_info_size)))
            {
                result = UnpackResult.INCORRECT_DATA_CHECKSUM;
                return false;
            }


        }


        /* MARS version number */
        major = Unpack_be8(data, start_index++);
        minor = Unpack_be8(data, start_index++);

        build = Unpack_be16(data, start_index);
        start_index += INT_BE16;

        revision = Unpack_be16(data, start_index);
        start_index += INT_BE16;

        mTrackerData = new TrackerData(major, minor, build, revision);

        /*
         * Since the data protocol was designed, the version number in tracking 
         * service side may not be used.
         */
        mTrackerData.function = Unpack_be8(data, start_index++);
        mTrackerData.timing.ts = Unpack_double(data, start_index);
        start_index += DOUBLE_BYTES;

        /* Timing - frame rate fr (num/den) and Timecode tc (hh:mm:ss.ff) */
        mTrackerData.timing.fr.denominator = Unpack_be8(data, start_index++);
        mTrackerData.timing.fr.numerator = Unpack_float(data, start_index);
        start_index += FLOAT_BYTES;

        mTrackerData.timing.tc.hh = Unpack_be8(data, start_index++);
        mTrackerData.timing.tc.mm = Unpack_be8(data, start_index++);
        mTrackerData.timing.tc.ss = Unpack_be8(data, start_index++);
        mTrackerData.timing.tc.frame = Unpack_be8(data, start_index++);

        // These skip the tracker count byte (30) and the header checksum byte (31).
        start_index++;
        start_index++;

        if (DevicesNum > 0)
        {
            for (int i = 0; i < DevicesNum; i++)
            {

                DateTime timestamp = Unpack_datetime(data, start_index);
                start_index += DATETIME_BYTES;

                /* The serial number of tracking device. */
                string serial = Unpack_string(data, start_index, SERIAL_NUMBER_BYTES);
                start_index += SERIAL_NUMBER_BYTES;

                /* The status of tracking device */
                int status = Unpack_be8(data, start_index++);

                /* Translation */
                double Tx = Unpack_double(data, start_index);
                start_index += DOUBLE_BYTES;

                double Ty = Unpack_double(data, start_index);
                start_index += DOUBLE_BYTES;

                double Tz = Unpack_double(data, start_index);
                start_index += DOUBLE_BYTES;

                /* Rotation in Quaternion representation*/
                double Rx = Unpack_double(data, start_index);
                start_index += DOUBLE_BYTES;

                double Ry = Unpack_double(data, start_index);
                start_index += DOUBLE_BYTES;

                double Rz = Unpack_double(data, start_index);
                start_index += DOUBLE_BYTES;

                double Rw = Unpack_double(data, start_index);
                start_index += DOUBLE_BYTES;

                // Fields are read in the same order PackMessage writes them; any layout change
                // must be made in both.
                Pose tracker = new Pose(Tx, Ty, Tz, Rx, Ry, Rz, Rw, serial)
                {
                    timestamp = timestamp,
                    status = status
                };

                tracker.coordinate = (Pose.COORDINATE)Unpack_be8(data, start_index++);

                tracker.bFocus = Unpack_bool(data, start_index++);
                tracker.Focus = Unpack_be24(data, start_index);
                start_index += INT_BE24;

                tracker.bZoom = Unpack_bool(data, start_index++);
                tracker.Zoom = Unpack_be24(data, start_index);
                start_index += INT_BE24;

                tracker.bIris = Unpack_bool(data, start_index++);
                tracker.Iris = Unpack_be24(data, start_index);
                start_index += INT_BE24;

                tracker.PortId = (PortState)Unpack_be8(data, start_index++);

                mTrackerData.trackers.Add(tracker);
            }


        }

        result = UnpackResult.SUCCESS;
        return true;
    }

    public void SetTrackerData(TrackerData TrackerData)
    {
        mTrackerData = TrackerData;
    }
    public TrackerData GetTrackerData()
    {
        return mTrackerData;
    }

}

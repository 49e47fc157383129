using System;
using System.Collections.Generic;

namespace PathRecorder.Common;

/// <summary>
/// This class handle the processing of Tool message with defined save protocol
/// </summary>
class ToolMessage : DataEncrypt
{
    /*Tool message format configurations */
    protected const string TOOL_MSG_FORMAT_VER = "0.1.0.0";
    private class ToolMessageFormat
    {
        public int header_size { get; set; }
        public int message_fixed_size { get; set; }
    }

    /* First three bytes of header and identifier of new format */
    protected const string BRARIBEX_HEADER = "brariBex";
    protected const string DATA_START_MARKER = "MARS";

    protected const int TOOL_HEADER_SIZE_VER1 = 21;
    protected const int TOOL_MESSAGE_FIXED_SIZE_VER1 = 18;

    protected const int TOOL_HEADER_CHECKSUM_SIZE = 1;
    protected const int TOOL_MESSAGE_CHECKSUM_SIZE = 1;

    //For logging info and error messages.
    const string TAG = "ToolMessage";
    LoggerAPI logger = new LoggerAPI(TAG);

    byte[] HeaderData;
    byte[] MessageData;
    enDataType DataType;
    float FrameRate;
    DateTime RecvTime;
    double RecvDiff;
    TrackerData TrackerData;
    byte[] MarsDataMessage;
    private ToolMessageFormat toolMessageFormat = new ToolMessageFormat();
    MarsMessage marsmessage;

    public ToolMessage()
    {
        // The extra byte in each buffer holds the XOR checksum that follows the fixed part.
        HeaderData = new byte[TOOL_HEADER_SIZE_VER1 + 1];
        MessageData = new byte[TOOL_MESSAGE_FIXED_SIZE_VER1 + 1];
        marsmessage = new MarsMessage();
    }

    /* Header write function */
    public override byte[] PackMessage()
    {
        /* Variable Data bytes store Variable size raw data */
        int TotalMessageLength = TOOL_MESSAGE_FIXED_SIZE_VER1 + 1 + MarsDataMessage.Length;

        if (MessageData.Length != TotalMessageLength)
        {
            MessageData = new byte[TotalMessageLength];
        }

        /* Clear all bytes before filling in actual values to each misc parameters */
        Array.Clear(MessageData, 0, MessageData.Length);

        int start_index = 0;

        /* The start code (marker) for data. */
        Pack_string(DATA_START_MARKER).CopyTo(MessageData, start_index);
        start_index += DATA_START_MARKER.Length;

        /* Total size of tool message. 
         * Excluded bytes : Start code, Total size bytes.
         */
        int TotalMessageSize = TOOL_MESSAGE_FIXED_SIZE_VER1 + 1 + MarsDataMessage.Length -
                               DATA_START_MARKER.Length - 2;
        Pack_be16(TotalMessageSize).CopyTo(MessageData, start_index);
        start_index += INT_BE16;

        /* Timestamp of the received frame */
        Pack_datetime(RecvTime).CopyTo(MessageData, start_index);
        start_index += DATETIME_BYTES;

        /* The difference between current and last received */
        Pack_float((float)(RecvDiff)).CopyTo(MessageData, start_index);
        start_index += FLOAT_BYTES;

        /* Checksum of Tool message header */
        MessageData[start_index++] = CalculateCheckSum(MessageData, CHECKSUM_BASE, TOOL_MESSAGE_FIXED_SIZE_VER1);

        MarsDataMessage.CopyTo(MessageData, start_index);

        return (byte[])MessageData.Clone();
    }

    public override bool UnPackMessage(byte[] data, out UnpackResult result)
    {
        /* Check fixed length bytes which shall >= message_fixed_size + 1 (XOR checksum).
         * Header means fixed data.*/
        if (data.Length < (toolMessageFormat.message_fixed_size + 1))
        {
            result = UnpackResult.UNEXPECTED_DATA_LENGTH;
            return false;
        }

        for (int i = 0; i < DATA_START_MARKER.Length; i++)
        {
            // The bytes are compared with the marker characters as ASCII codes.
            if (data[i] != DATA_START_MARKER[i])
            {
                result = UnpackResult.INCORRECT_TOOL_MESSAGE_FORMAT;
                return false;
            }
        }

        if (!VerifyCheckSum(data, CHECKSUM_BASE, (toolMessageFormat.message_fixed_size)))
        {
            result = UnpackResult.INCORRECT_TOOL_MESSAGE_CHECKSUM;
            return false;
        }

        /* Skip start code and size. */
        int init_index = DATA_START_MARKER.Length + INT_BE16;

        /*Unpack the Tools parameters*/
        RecvTime = Unpack_datetime(data, init_index);
        init_index += DATETIME_BYTES;

        RecvDiff = Unpack_float(data, init_index);
        init_index += FLOAT_BYTES;

        init_index++; /* Skip checksum*/

        /* Copy data into a smaller array */
        byte[] DataWithMarsFmt = new byte[data.Length - (toolMessageFormat.message_fixed_size + 1)];
        Array.Copy(data, init_index, DataWithMarsFmt, 0, (data.Length - (toolMessageFormat.message_fixed_size + 1)));

        /* Unpack the data in MARS format */
        if (DataType == enDataType.Calibration)
        {
            /* Use MarsMessage to handle the processing of MARS data */
            DataEncrypt.UnpackResult unpackResult;
            if (!marsmessage.UnPackMessage(DataWithMarsFmt, out unpackResult))
            {
                result = unpackResult;
                return false;
            }

            TrackerData = marsmessage.GetTrackerData();

        }
        else if (DataType == enDataType.Default)
        {
            // Default data is parsed by D1Message, which produces a single pose built from
            // position and pan/tilt/roll values.
            if (TrackerData == null)
            {
                TrackerData = new TrackerData(0, 0, 0, 0);
            }

            // Only the newest frame is kept; earlier trackers are dropped.
            if (TrackerData.trackers.Count > 0)
            {
                TrackerData.trackers.Clear();
            }

            D1Message D1message = new D1Message();
            if (!D1message.UnPackMessage(DataWithMarsFmt))
            {
                result = UnpackResult.UNPACK_FREED_FAILED;
                return false;
            }

            /*Create the PoseData for BRARIBEX data and push into TrackerData list*/
            Pose tracker = new Pose();

            tracker.Tx = D1message.GetX() / 1000d;                  //Millimeter to Meter.
            tracker.Ty = D1message.GetY() / 1000d;                  //Millimeter to Meter.
            tracker.Tz = D1message.GetZ() / 1000d;                  //Millimeter to Meter.

            var EulerCs = new Abacus.DoublePrecision.Vector3();

            // Pan maps to Z, tilt to X and roll to Y, then these are combined in ZYX order into a
            // quaternion.
            EulerCs.Z = BRARIBEX.BRARIBEXRotation.DegreesToRadians(D1message.GetPan());     //Degree Pan to Radians
            EulerCs.X = BRARIBEX.BRARIBEXRotation.DegreesToRadians(D1message.GetTilt());    //Degree Tilt to Radians
            EulerCs.Y = BRARIBEX.BRARIBEXRotation.DegreesToRadians(D1message.GetRoll());    //Degree Roll to Radians

            Abacus.DoublePrecision.Quaternion q = BRARIBEX.BRARIBEXRotation.EulerToQuat(EulerCs, "ZYX");   //Euler angles to quaternion

            tracker.Rx = q.I;
            tracker.Ry = q.J;
            tracker.Rz = q.K;
            tracker.Rw = q.U;

            /* zoom / focus for video base rym + dfs */
            if (D1message.GetZoom() != 0x00)
            {
                tracker.bZoom = true;
                tracker.Zoom = D1message.GetZoom();
            }

            if (D1message.GetFocus() != 0x00)
            {
                tracker.bFocus = true;
                tracker.Focus = D1message.GetFocus();
            }

            /* To identify the device specifing pan|title|roll|X|Y|Z value */
            tracker.PortId = (PortState)(D1message.GetID() - 1);

            /* Use this dynamically changed timestamp in the D1 message to update
             * the tracker and record. */
            TrackerData.trackers.Add(tracker);
            
        }

        result = UnpackResult.SUCCESS;
        return true;
    }

    public byte[] PackToolHeader()
    {
        if (HeaderData == null)
        {
            HeaderData = new byte[TOOL_HEADER_SIZE_VER1 + 1];
        }

        Array.Clear(HeaderData, 0, HeaderData.Length);

        int start_index = 0;

        try
        {
            /* Header (brariBex) */
            Pack_string(BRARIBEX_HEADER).CopyTo(HeaderData, start_index);
            start_index += BRARIBEX_HEADER.Length;

            // This counts the bytes after the marker and size field: 22 - 8 - 2 = 12.
            int remain_bytes = TOOL_HEADER_SIZE_VER1 + 1 - BRARIBEX_HEADER.Length - INT_BE16;
            Pack_be16(remain_bytes).CopyTo(HeaderData, start_index);
            start_index += INT_BE16;

            /* Message format version number, 4 bytes: major, minor, build, revision*/
            Version ToolMessageFormatVer = Version.Parse(TOOL_MSG_FORMAT_VER);
            Pack_be8(ToolMessageFormatVer.Major).CopyTo(HeaderData, start_index++);
            Pack_be8(ToolMessageFormatVer.Minor).CopyTo(HeaderData, start_index++);

            Pack_be16(ToolMessageFormatVer.Build).CopyTo(HeaderData, start_index);
            start_index += INT_BE16;

            Pack_be16(ToolMessageFormatVer.Revision).CopyTo(HeaderData, start_index);
            start_index += INT_BE16;

            /* Realtime message data type */
            Pack_be8((int)DataType).CopyTo(HeaderData, start_index++);

            /* Realtime message frame rate */
            Pack_float(FrameRate).CopyTo(HeaderData, start_index);
            start_index += FLOAT_BYTES;

            /* Calculate checksum and store the result to this byte. */
            HeaderData[start_index] = CalculateCheckSum(HeaderData, CHECKSUM_BASE, TOOL_HEADER_SIZE_VER1);
        }

        #region "Exceptions"
        catch (Exception ex)
        {
            logger.WriteLine(LoggerLevel.ERROR, 
                $"Failed to packing tool message with exception : {ex.ToString()}");
        }
        #endregion
        return (byte[])HeaderData.Clone();
    }

    public bool UnPackToolHeader(byte[] data, out string returnMsg)
    {
        if (data.Length < BRARIBEX_HEADER.Length)
        {
            returnMsg = "Unpack tool header failed: Unexpected data length";
            return false;
        }

        for (int i = 0; i < BRARIBEX_HEADER.Length; i++)
        {
            if (data[i] != BRARIBEX_HEADER[i])
            {
                returnMsg = "Unpack tool header failed: Incorrect header format";
                return false;
            }
        }

        int start_index = BRARIBEX_HEADER.Length + INT_BE16;
        // This ensures the 6 version bytes after the 8-byte marker and 2-byte size are present
        // before they are read.
        if ((start_index + VERSION_BYTES) > data.Length)
        {
            returnMsg = "Unpack tool header failed: Unexpected data length";
            return false;
        }

        int major = Unpack_be8(data, start_index++);
        int minor = Unpack_be8(data, start_index++);

        int build = Unpack_be16(data, start_index);
        start_index += INT_BE16;

        int revision = Unpack_be16(data, start_index);
        start_index += INT_BE16;

        Version dataFormatVer = Version.Parse($"{major}.{minor}.{build}.{revision}");
        Version supportedVer = Version.Parse(TOOL_MSG_FORMAT_VER);
        if (dataFormatVer > supportedVer)
        {
            returnMsg = $"Tool message version {dataFormatVer} is newer than supported version {supportedVer}";
            return false;
        }
        else
        {
            if (dataFormatVer == supportedVer)
            {
                // this is the version we currently support
                toolMessageFormat.header_size = TOOL_HEADER_SIZE_VER1;
                toolMessageFormat.message_fixed_size = TOOL_MESSAGE_FIXED_SIZE_VER1;
            }
        }

        // A newer version was rejected above. An older one leaves header_size at 0, so this check
        // then expects exactly 1 byte and fails.
        if (data.Length != (toolMessageFormat.header_size + 1))
        {
            returnMsg = "Unpack tool header failed: Unexpected data length";
            return false;
        }

        /* XOR Checksum of Tool message. */
        if (!VerifyCheckSum(data, CHECKSUM_BASE, toolMessageFormat.header_size))
        {
            returnMsg = "Unpack tool header failed: Incorrect tool header checksum";
            return false;
        }

        // The result is stored on this instance, and UnPackMessage later uses it to choose between
        // MARS parsing and D1 parsing.
        DataType = (enDataType)Unpack_be8(data, start_index++);
        FrameRate = Unpack_float(data, start_index);

        returnMsg = "Successfully unpack message";
        return true;

    }

    public byte[] MessageEncrypt(TrackerData mTrackerData)
    {
        marsmessage.SetTrackerData(mTrackerData);
        return marsmessage.PackMessage();
    }

    public void SetRecvTime(DateTime RecvTime)
    {
        // Before the first call no difference exists, so RecvDiff stays unchanged. Afterwards it
        // holds the interval in milliseconds.
        if (this.RecvTime != DateTime.MinValue)
        {
            this.RecvDiff = (RecvTime.Subtract(this.RecvTime)).TotalMilliseconds;
        }
        this.RecvTime = RecvTime;
    }

    public DateTime GetRecvTime()
    {
        return this.RecvTime;
    }

    public void SetMarsDataMessage(byte[] MarsDataMessage)
    {
        this.MarsDataMessage = MarsDataMessage;
    }

    public void SetTrackerData(TrackerData TrackerData)
    {
        this.TrackerData = TrackerData;
    }

    public TrackerData GetTrackerData()
    {
        return this.TrackerData;
    }

    public string GetBRARIBEXHeader()
    {
        return BRARIBEX_HEADER;
    }

    public void SetDataType(enDataType _DataType)
    {
        this.DataType = _DataType;
    }

    public enDataType GetDataType()
    {
        return this.DataType;
    }

    public void SetFrameRate(float _FrameRate)
    {
        this.FrameRate = _FrameRate;
    }

    public float GetFrameRate()
    {
        return this.FrameRate;
    }

    public string GetDataStartMarker()
    {
        return DATA_START_MARKER;
    }

}

/*
 * Frames tracker data into a recorded stream. PackToolHeader and UnPackToolHeader handle the
 * one-time header, and PackMessage and UnPackMessage handle each sample frame. Each frame's
 * payload is built or read by an inner MarsMessage, or by D1Message for ToolCalibration data. On
 * the reading side, UnPackToolHeader must succeed first, because it sets the fixed frame size and
 * the data type that UnPackMessage depends on. On the writing side, a payload has to be set
 * through SetMarsDataMessage before PackMessage, and SetRecvTime supplies the time values stored
 * in each frame.
 */
using System;
using System.Collections.Generic;
using Abacus.DoublePrecision;
using PathRecorder.Common;
using PathRecorder.Common.BRARIBEX;

namespace PathRecorder.Services.DataRecord
{
	/// <summary>
	/// Tool stream framing: a 22-byte "brariBex" header once (marker, length, version, data type,
	/// frame rate, checksum), then per-sample 19-byte "MARS" frames
	/// each followed by a payload.
	/// </summary>
	internal class ToolMessage : DataEncrypt
	{
		/// <summary>
		/// Sizes chosen by UnPackToolHeader from the header version; both stay 0 until a version-1
		/// header has been read.
		/// </summary>
		private class ToolMessageFormat
		{
			public int header_size { get; set; }

			public int message_fixed_size { get; set; }
		}

		private const string TAG = "ToolMessage";

		protected const string TOOL_MSG_FORMAT_VER = "0.1.0.0";

		protected const string BRARIBEX_HEADER = "brariBex";

		protected const string DATA_START_MARKER = "MARS";

		/// <summary>
		/// Header bytes before its checksum: 8 marker + 2 length + 6 version + 1 data type + 4
		/// frame rate = 21.
		/// </summary>
		protected const int TOOL_HEADER_SIZE_VER1 = 21;

		/// <summary>
		/// Frame bytes before its checksum: 4 marker + 2 length + 8 receive time + 4 time
		/// difference = 18, so the payload starts at byte 19.
		/// </summary>
		protected const int TOOL_MESSAGE_FIXED_SIZE_VER1 = 18;

		protected const int TOOL_HEADER_CHECKSUM_SIZE = 1;

		protected const int TOOL_MESSAGE_CHECKSUM_SIZE = 1;

		private byte[] HeaderData;

		private byte[] MessageData;

		/// <summary>
		/// Set by SetDataType or read from the header; UnPackMessage uses it to pick the payload
		/// decoder.
		/// </summary>
		private enDataType DataType;

		private float FrameRate;

		private DateTime RecvTime;

		/// <summary>
		/// Milliseconds between the last two receive times, stored as a float in each frame.
		/// </summary>
		private double RecvDiff;

		private TrackerData TrackerData;

		private byte[] MarsDataMessage;

		private MarsMessage marsmessage;

		private ToolMessageFormat toolMessageFormat = new ToolMessageFormat();

		private LoggerAPI logger = new LoggerAPI(TAG);

		public ToolMessage()
		{
			HeaderData = new byte[TOOL_HEADER_SIZE_VER1 + TOOL_HEADER_CHECKSUM_SIZE];
			MessageData = new byte[TOOL_MESSAGE_FIXED_SIZE_VER1 + TOOL_MESSAGE_CHECKSUM_SIZE];
			marsmessage = new MarsMessage();
		}

		/// <summary>
		/// Frame length is 19 plus the payload. For example, a 215-byte payload gives 234 bytes and
		/// a length field of 228, which counts everything after the marker and the length field
		/// itself.
		/// </summary>
		public override byte[] PackMessage()
		{
			int messageLength = TOOL_MESSAGE_FIXED_SIZE_VER1 + TOOL_MESSAGE_CHECKSUM_SIZE + MarsDataMessage.Length;
			if (MessageData.Length != messageLength)
			{
				MessageData = new byte[messageLength];
			}
			Array.Clear(MessageData, 0, MessageData.Length);
			int startIndex = 0;
			Pack_string(DATA_START_MARKER).CopyTo(MessageData, startIndex);
			startIndex += DATA_START_MARKER.Length;
			// Written as two big-endian bytes, so the field holds values up to 65535.
			int remainBytes = messageLength - DATA_START_MARKER.Length - INT_BE16;
			Pack_be16(remainBytes).CopyTo(MessageData, startIndex);
			startIndex += INT_BE16;
			Pack_datetime(RecvTime).CopyTo(MessageData, startIndex);
			startIndex += DATETIME_BYTES;
			Pack_float((float)RecvDiff).CopyTo(MessageData, startIndex);
			startIndex += FLOAT_BYTES;
			// XOR over bytes 0 to 17, stored at byte 18; the payload is not covered here and
			// carries its own checksums.
			MessageData[startIndex++] = CalculateCheckSum(MessageData, CHECKSUM_BASE, TOOL_MESSAGE_FIXED_SIZE_VER1);
			MarsDataMessage.CopyTo(MessageData, startIndex);
			return (byte[])MessageData.Clone();
		}

		public override bool UnPackMessage(byte[] data, out UnpackResult result)
		{
			// Uses the fixed size set by UnPackToolHeader.
			if (data.Length < toolMessageFormat.message_fixed_size + TOOL_MESSAGE_CHECKSUM_SIZE)
			{
				result = UnpackResult.UNEXPECTED_DATA_LENGTH;
				return false;
			}
			// Bytes 0 to 3 must match the ASCII marker.
			for (int i = 0; i < DATA_START_MARKER.Length; i++)
			{
				if (data[i] != DATA_START_MARKER[i])
				{
					result = UnpackResult.INCORRECT_TOOL_MESSAGE_FORMAT;
					return false;
				}
			}
			// The XOR of bytes 0 to 17 must equal byte 18.
			if (!VerifyCheckSum(data, CHECKSUM_BASE, toolMessageFormat.message_fixed_size))
			{
				result = UnpackResult.INCORRECT_TOOL_MESSAGE_CHECKSUM;
				return false;
			}
			// Skips the marker and the length field. The stored length is not read; the payload
			// size comes from data.Length instead.
			int startIndex = DATA_START_MARKER.Length + INT_BE16;
			RecvTime = Unpack_datetime(data, startIndex);
			startIndex += DATETIME_BYTES;
			RecvDiff = Unpack_float(data, startIndex);
			startIndex += FLOAT_BYTES;
			startIndex++;
			// Everything after the fixed part is payload, so a 234-byte frame yields a 215-byte
			// array.
			byte[] marsData = new byte[data.Length - (toolMessageFormat.message_fixed_size + TOOL_MESSAGE_CHECKSUM_SIZE)];
			Array.Copy(data, startIndex, marsData, 0, data.Length - (toolMessageFormat.message_fixed_size + TOOL_MESSAGE_CHECKSUM_SIZE));
			// Payload decoding depends on DataType. For any other type, only the frame fields are
			// read and SUCCESS is returned without touching TrackerData.
			if (DataType == enDataType.Calibration)
			{
				// A failure code from MarsMessage is passed through unchanged as this method's
				// result.
				if (!marsmessage.UnPackMessage(marsData, out var unpackResult))
				{
					result = unpackResult;
					return false;
				}
				TrackerData = marsmessage.GetTrackerData();
			}
			else if (DataType == enDataType.ToolCalibration)
			{
				// Reuses the held TrackerData and clears its list. An object given to
				// SetTrackerData is therefore changed in place and ends up holding just this
				// frame's pose.
				if (TrackerData == null)
				{
					TrackerData = new TrackerData();
				}
				if (TrackerData.trackers.Count > 0)
				{
					TrackerData.trackers.Clear();
				}
				D1Message d1Message = new D1Message();
				if (!d1Message.UnPackMessage(marsData))
				{
					result = UnpackResult.UNPACK_FREED_FAILED;
					return false;
				}
				// Coordinates are divided by 1000, so 1500 becomes 1.5.
				Pose pose = new Pose
				{
					Tx = d1Message.GetX() / 1000.0,
					Ty = d1Message.GetY() / 1000.0,
					Tz = d1Message.GetZ() / 1000.0
				};
				// Pan maps to Z, tilt to X and roll to Y, each converted from degrees to radians
				// before the quaternion is built with the "ZYX" order.
				Quaternion quaternion = BRARIBEXRotation.EulerToQuat(new Vector3
				{
					Z = BRARIBEXRotation.DegreesToRadians(d1Message.GetPan()),
					X = BRARIBEXRotation.DegreesToRadians(d1Message.GetTilt()),
					Y = BRARIBEXRotation.DegreesToRadians(d1Message.GetRoll())
				}, "ZYX");
				// I, J and K form the vector part and U the scalar part, stored as Rx, Ry, Rz and
				// Rw.
				pose.Rx = quaternion.I;
				pose.Ry = quaternion.J;
				pose.Rz = quaternion.K;
				pose.Rw = quaternion.U;
				// A zero zoom or focus leaves the matching flag and value as the new Pose had
				// them.
				if (d1Message.GetZoom() != 0)
				{
					pose.bZoom = true;
					pose.Zoom = d1Message.GetZoom();
				}
				if (d1Message.GetFocus() != 0)
				{
					pose.bFocus = true;
					pose.Focus = d1Message.GetFocus();
				}
				// The ID is shifted down by one before the cast, so ID 1 becomes PortState value
				// 0.
				pose.PortId = (PortState)(d1Message.GetID() - 1);
				TrackerData.trackers.Add(pose);
			}
			result = UnpackResult.SUCCESS;
			return true;
		}

		/// <summary>
		/// Builds the header from the current DataType and FrameRate, which must be set first to
		/// appear in it. The checksum over bytes 0 to 20 lands at byte 21.
		/// </summary>
		public byte[] PackToolHeader()
		{
			if (HeaderData == null)
			{
				HeaderData = new byte[TOOL_HEADER_SIZE_VER1 + TOOL_HEADER_CHECKSUM_SIZE];
			}
			Array.Clear(HeaderData, 0, HeaderData.Length);
			int startIndex = 0;
			try
			{
				Pack_string(BRARIBEX_HEADER).CopyTo(HeaderData, startIndex);
				startIndex += BRARIBEX_HEADER.Length;
				// Length field after marker and itself: 22 - 8 - 2 = 12.
				int remainBytes = TOOL_HEADER_SIZE_VER1 + TOOL_HEADER_CHECKSUM_SIZE - BRARIBEX_HEADER.Length - INT_BE16;
				Pack_be16(remainBytes).CopyTo(HeaderData, startIndex);
				startIndex += INT_BE16;
				Version version = Version.Parse(TOOL_MSG_FORMAT_VER);
				Pack_be8(version.Major).CopyTo(HeaderData, startIndex++);
				Pack_be8(version.Minor).CopyTo(HeaderData, startIndex++);
				Pack_be16(version.Build).CopyTo(HeaderData, startIndex);
				startIndex += INT_BE16;
				Pack_be16(version.Revision).CopyTo(HeaderData, startIndex);
				startIndex += INT_BE16;
				Pack_be8((int)DataType).CopyTo(HeaderData, startIndex++);
				Pack_float(FrameRate).CopyTo(HeaderData, startIndex);
				startIndex += FLOAT_BYTES;
				HeaderData[startIndex] = CalculateCheckSum(HeaderData, CHECKSUM_BASE, TOOL_HEADER_SIZE_VER1);
			}
			catch (Exception ex)
			{
				// Exceptions are logged, and the partly filled header is still returned.
				logger.WriteLine(LoggerLevel.ERROR, $"Failed to packing tool message with exception : {ex}");
			}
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
			// Skips the marker and the length field; the stored length is not read.
			int startIndex = BRARIBEX_HEADER.Length + INT_BE16;
			if (startIndex + VERSION_BYTES > data.Length)
			{
				returnMsg = "Unpack tool header failed: Unexpected data length";
				return false;
			}
			int major = Unpack_be8(data, startIndex++);
			int minor = Unpack_be8(data, startIndex++);
			int build = Unpack_be16(data, startIndex);
			startIndex += INT_BE16;
			int revision = Unpack_be16(data, startIndex);
			startIndex += INT_BE16;
			Version version = Version.Parse($"{major}.{minor}.{build}.{revision}");
			Version supportedVersion = Version.Parse(TOOL_MSG_FORMAT_VER);
			if (version > supportedVersion)
			{
				returnMsg = $"Tool message version {version} is newer than supported version {supportedVersion}";
				return false;
			}
			// Only an exact version match sets the sizes, and they persist in toolMessageFormat
			// for later UnPackMessage calls.
			if (version == supportedVersion)
			{
				toolMessageFormat.header_size = TOOL_HEADER_SIZE_VER1;
				toolMessageFormat.message_fixed_size = TOOL_MESSAGE_FIXED_SIZE_VER1;
			}
			// A version-1 header must be exactly 22 bytes.
			if (data.Length != toolMessageFormat.header_size + TOOL_HEADER_CHECKSUM_SIZE)
			{
				returnMsg = "Unpack tool header failed: Unexpected data length";
				return false;
			}
			if (!VerifyCheckSum(data, CHECKSUM_BASE, toolMessageFormat.header_size))
			{
				returnMsg = "Unpack tool header failed: Incorrect tool header checksum";
				return false;
			}
			// startIndex is 16 here: the data type is at byte 16 and the frame-rate float at bytes
			// 17 to 20.
			DataType = (enDataType)Unpack_be8(data, startIndex++);
			FrameRate = Unpack_float(data, startIndex);
			returnMsg = "Successfully unpack message";
			return true;
		}

		/// <summary>
		/// Does not set MarsDataMessage itself; the returned bytes are a MARS payload that can be
		/// passed to SetMarsDataMessage before PackMessage.
		/// </summary>
		public byte[] MessageEncrypt(TrackerData mTrackerData)
		{
			marsmessage.SetTrackerData(mTrackerData);
			return marsmessage.PackMessage();
		}

		/// <summary>
		/// While RecvTime is still DateTime.MinValue, the call only stores the time. Later calls
		/// set RecvDiff to the milliseconds since the previous time; for example, two calls 40 ms
		/// apart give 40. UnPackMessage also sets RecvTime, so the next difference is measured from
		/// the last unpacked frame.
		/// </summary>
		public void SetRecvTime(DateTime RecvTime)
		{
			if (this.RecvTime != DateTime.MinValue)
			{
				RecvDiff = RecvTime.Subtract(this.RecvTime).TotalMilliseconds;
			}
			this.RecvTime = RecvTime;
		}

		public DateTime GetRecvTime()
		{
			return RecvTime;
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
			return TrackerData;
		}

		public string GetBRARIBEXHeader()
		{
			return BRARIBEX_HEADER;
		}

		public void SetDataType(enDataType _DataType)
		{
			DataType = _DataType;
		}

		public enDataType GetDataType()
		{
			return DataType;
		}

		public void SetFrameRate(float _FrameRate)
		{
			FrameRate = _FrameRate;
		}

		public float GetFrameRate()
		{
			return FrameRate;
		}

		public string GetDataStartMarker()
		{
			return DATA_START_MARKER;
		}
	}
}

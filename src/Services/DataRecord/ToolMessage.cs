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
		private class ToolMessageFormat
		{
			public int header_size { get; set; }

			public int message_fixed_size { get; set; }
		}

		private const string TAG = "ToolMessage";

		protected const string TOOL_MSG_FORMAT_VER = "0.1.0.0";

		protected const string BRARIBEX_HEADER = "brariBex";

		protected const string DATA_START_MARKER = "MARS";

		protected const int TOOL_HEADER_SIZE_VER1 = 21;

		protected const int TOOL_MESSAGE_FIXED_SIZE_VER1 = 18;

		protected const int TOOL_HEADER_CHECKSUM_SIZE = 1;

		protected const int TOOL_MESSAGE_CHECKSUM_SIZE = 1;

		private byte[] HeaderData;

		private byte[] MessageData;

		private enDataType DataType;

		private float FrameRate;

		private DateTime RecvTime;

		private double RecvDiff;

		private TrackerData TrackerData;

		private byte[] MarsDataMessage;

		private MarsMessage marsmessage;

		private ToolMessageFormat toolMessageFormat = new ToolMessageFormat();

		private LoggerAPI logger = new LoggerAPI("ToolMessage");

		public ToolMessage()
		{
			HeaderData = new byte[22];
			MessageData = new byte[19];
			marsmessage = new MarsMessage();
		}

		public override byte[] PackMessage()
		{
			// Frame: 4 marker + 2 length + 8 recv time + 4 diff + 1 checksum = 19 bytes before the
			// MARS payload; SetMarsDataMessage must be called first.
			int num = 19 + MarsDataMessage.Length;
			if (MessageData.Length != num)
			{
				MessageData = new byte[num];
			}
			Array.Clear(MessageData, 0, MessageData.Length);
			int startIndex = 0;
			Pack_string("MARS").CopyTo(MessageData, startIndex);
			startIndex += "MARS".Length;
			// Length field counts bytes after the marker and the length field itself; example: a
			// 32-byte payload gives 19 + 32 - 6 = 45.
			int num2 = 19 + MarsDataMessage.Length - "MARS".Length - 2;
			Pack_be16(num2).CopyTo(MessageData, startIndex);
			startIndex += 2;
			Pack_datetime(RecvTime).CopyTo(MessageData, startIndex);
			startIndex += 8;
			Pack_float((float)RecvDiff).CopyTo(MessageData, startIndex);
			startIndex += 4;
			// Checksum covers the 18 fixed bytes only; the payload carries its own checksums.
			MessageData[startIndex++] = CalculateCheckSum(MessageData, 0, 18);
			MarsDataMessage.CopyTo(MessageData, startIndex);
			return (byte[])MessageData.Clone();
		}

		public override bool UnPackMessage(byte[] data, out UnpackResult result)
		{
			// message_fixed_size is only set by UnPackToolHeader, so a header must be unpacked
			// before any frame.
			if (data.Length < toolMessageFormat.message_fixed_size + 1)
			{
				result = UnpackResult.UNEXPECTED_DATA_LENGTH;
				return false;
			}
			for (int i = 0; i < "MARS".Length; i++)
			{
				if (data[i] != "MARS"[i])
				{
					result = UnpackResult.INCORRECT_TOOL_MESSAGE_FORMAT;
					return false;
				}
			}
			if (!VerifyCheckSum(data, 0, toolMessageFormat.message_fixed_size))
			{
				result = UnpackResult.INCORRECT_TOOL_MESSAGE_CHECKSUM;
				return false;
			}
			int num = "MARS".Length + 2;
			RecvTime = Unpack_datetime(data, num);
			num += 8;
			RecvDiff = Unpack_float(data, num);
			num += 4;
			num++;
			// Payload is everything after the 19 fixed bytes.
			byte[] array = new byte[data.Length - (toolMessageFormat.message_fixed_size + 1)];
			Array.Copy(data, num, array, 0, data.Length - (toolMessageFormat.message_fixed_size + 1));
			// DataType from the header decides how the payload is parsed; other types just skip
			// the payload.
			if (DataType == enDataType.Calibration)
			{
				if (!marsmessage.UnPackMessage(array, out var result2))
				{
					result = result2;
					return false;
				}
				TrackerData = marsmessage.GetTrackerData();
			}
			else if (DataType == enDataType.ToolCalibration)
			{
				if (TrackerData == null)
				{
					TrackerData = new TrackerData();
				}
				// Keeps only the latest D1 sample in TrackerData.
				if (TrackerData.trackers.Count > 0)
				{
					TrackerData.trackers.Clear();
				}
				D1Message d1Message = new D1Message();
				if (!d1Message.UnPackMessage(array))
				{
					result = UnpackResult.UNPACK_FREED_FAILED;
					return false;
				}
				// The D1 position values are divided by 1000 to get the pose translation.
				Pose pose = new Pose
				{
					Tx = (double)d1Message.GetX() / 1000.0,
					Ty = (double)d1Message.GetY() / 1000.0,
					Tz = (double)d1Message.GetZ() / 1000.0
				};
				// Pan maps to Z, tilt to X, roll to Y, applied in ZYX order.
				Quaternion quaternion = BRARIBEXRotation.EulerToQuat(new Vector3
				{
					Z = BRARIBEXRotation.DegreesToRadians(d1Message.GetPan()),
					X = BRARIBEXRotation.DegreesToRadians(d1Message.GetTilt()),
					Y = BRARIBEXRotation.DegreesToRadians(d1Message.GetRoll())
				}, "ZYX");
				pose.Rx = quaternion.I;
				pose.Ry = quaternion.J;
				pose.Rz = quaternion.K;
				pose.Rw = quaternion.U;
				// Zero zoom or focus is treated as absent and leaves the flag false.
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
				// D1 IDs are 1-based, PortState is 0-based.
				pose.PortId = (PortState)(d1Message.GetID() - 1);
				TrackerData.trackers.Add(pose);
			}
			result = UnpackResult.SUCCESS;
			return true;
		}

		public byte[] PackToolHeader()
		{
			if (HeaderData == null)
			{
				HeaderData = new byte[22];
			}
			Array.Clear(HeaderData, 0, HeaderData.Length);
			int startIndex = 0;
			try
			{
				Pack_string("brariBex").CopyTo(HeaderData, startIndex);
				startIndex += "brariBex".Length;
				// Length field after marker and itself: 22 - 8 - 2 = 12.
				int stdInData = 22 - "brariBex".Length - 2;
				Pack_be16(stdInData).CopyTo(HeaderData, startIndex);
				startIndex += 2;
				Version version = Version.Parse("0.1.0.0");
				Pack_be8(version.Major).CopyTo(HeaderData, startIndex++);
				Pack_be8(version.Minor).CopyTo(HeaderData, startIndex++);
				Pack_be16(version.Build).CopyTo(HeaderData, startIndex);
				startIndex += 2;
				Pack_be16(version.Revision).CopyTo(HeaderData, startIndex);
				startIndex += 2;
				Pack_be8((int)DataType).CopyTo(HeaderData, startIndex++);
				Pack_float(FrameRate).CopyTo(HeaderData, startIndex);
				startIndex += 4;
				HeaderData[startIndex] = CalculateCheckSum(HeaderData, 0, 21);
			}
			catch (Exception ex)
			{
				logger.WriteLine(LoggerLevel.ERROR, $"Failed to packing tool message with exception : {ex}");
			}
			return (byte[])HeaderData.Clone();
		}

		public bool UnPackToolHeader(byte[] data, out string returnMsg)
		{
			if (data.Length < "brariBex".Length)
			{
				returnMsg = "Unpack tool header failed: Unexpected data length";
				return false;
			}
			for (int i = 0; i < "brariBex".Length; i++)
			{
				if (data[i] != "brariBex"[i])
				{
					returnMsg = "Unpack tool header failed: Incorrect header format";
					return false;
				}
			}
			// Skips the marker and the 2-byte length field.
			int startIndex = "brariBex".Length + 2;
			if (startIndex + 6 > data.Length)
			{
				returnMsg = "Unpack tool header failed: Unexpected data length";
				return false;
			}
			int major = Unpack_be8(data, startIndex++);
			int minor = Unpack_be8(data, startIndex++);
			int build = Unpack_be16(data, startIndex);
			startIndex += 2;
			int revision = Unpack_be16(data, startIndex);
			startIndex += 2;
			Version version = Version.Parse($"{major}.{minor}.{build}.{revision}");
			Version version2 = Version.Parse("0.1.0.0");
			if (version > version2)
			{
				returnMsg = $"Tool message version {version} is newer than supported version {version2}";
				return false;
			}
			if (version == version2)
			{
				toolMessageFormat.header_size = 21;
				toolMessageFormat.message_fixed_size = 18;
			}
			if (data.Length != toolMessageFormat.header_size + 1)
			{
				returnMsg = "Unpack tool header failed: Unexpected data length";
				return false;
			}
			if (!VerifyCheckSum(data, 0, toolMessageFormat.header_size))
			{
				returnMsg = "Unpack tool header failed: Incorrect tool header checksum";
				return false;
			}
			DataType = (enDataType)Unpack_be8(data, startIndex++);
			FrameRate = Unpack_float(data, startIndex);
			returnMsg = "Successfully unpack message";
			return true;
		}

		public byte[] MessaageEncrypt(TrackerData mTrackerData)
		{
			marsmessage.SetTrackerData(mTrackerData);
			return marsmessage.PackMessage();
		}

		public void SetRecvTime(DateTime RecvTime)
		{
			// The first call leaves RecvDiff unchanged, since no earlier time exists; later calls
			// store the gap in milliseconds.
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
			return "brariBex";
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
			return "MARS";
		}
	}
}

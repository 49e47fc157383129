/*
 * Encodes and decodes one snapshot of tracker data as a 32-byte header, then 91 bytes per tracked
 * device and a trailing data checksum. PackMessage serialises the TrackerData given through
 * SetTrackerData into a reused buffer and returns a copy. UnPackMessage checks version, length and
 * both checksums before decoding anything. It then replaces the held TrackerData with a new one,
 * which GetTrackerData exposes. Both methods walk the same field order with a running startIndex,
 * so a layout change has to be made in both and in the size constants.
 */
using System;
using System.Collections.Generic;
using PathRecorder.Common;
using PathRecorder.Common.BRARIBEX;

namespace PathRecorder.Services.DataRecord
{
	internal class MarsMessage : DataEncrypt
	{
		/// <summary>
		/// Layout sizes chosen by UnPackMessage from the message's format version; all three stay 0
		/// unless the version matches the supported one.
		/// </summary>
		private class MessageFormat
		{
			public int message_header { get; set; }

			public int each_device_info_size { get; set; }

			public int num_devices_pos { get; set; }
		}

		/// <summary>
		/// Header bytes covered by the header checksum (bytes 0 to 30); the checksum itself sits at
		/// byte 31, which gives MESSAGE_HEADER_SIZE of 32.
		/// </summary>
		protected const int MESSAGE_HEADER_VER1 = 31;

		/// <summary>
		/// Per device: 8 timestamp + 12 serial + 1 status + 7 doubles (56) + 1 coordinate + three
		/// groups of 1 flag and 3 value bytes (12) + 1 port = 91.
		/// </summary>
		protected const int EACH_DEVICE_INFO_SIZE_VER1 = 91;

		/// <summary>
		/// Offset of the one-byte device count, the last byte before the header checksum.
		/// </summary>
		protected const int NUM_DEVICES_POS_VER1 = 30;

		public const int MESSAGE_HEADER_SIZE = 32;

		protected const int HEADER_CHECKSUM_SIZE = 1;

		protected const int DATA_CHECKSUM_SIZE = 1;

		private const string TAG = "MarsMessage";

		/// <summary>
		/// Format version written into bytes 0 to 5, and the highest version UnPackMessage accepts.
		/// </summary>
		private readonly Version MARS_MSG_FORMAT_VER = new Version(0, 1, 0, 0);

		private byte[] MessageData;

		/// <summary>
		/// Held by reference: SetTrackerData stores the caller's object, and PackMessage reads it
		/// at pack time.
		/// </summary>
		private TrackerData mTrackerData;

		private LoggerAPI logger = new LoggerAPI(TAG);

		/// <summary>
		/// The four numbers become the tracker data version packed at bytes 6 to 11, separate from
		/// the format version in bytes 0 to 5. The buffer starts at header size, which is the
		/// length of a message with no devices.
		/// </summary>
		public MarsMessage(int versionMajor = 0, int versionMinor = 0, int versionBuild = 0, int versionRevision = 0)
		{
			MessageData = new byte[MESSAGE_HEADER_SIZE];
			mTrackerData = new TrackerData(versionMajor, versionMinor, versionBuild, versionRevision);
		}

		/// <summary>
		/// Message length is 32 with no devices and 32 + 91n + 1 otherwise; for example, 2 devices
		/// give 215 bytes, with the data checksum at byte 214.
		/// </summary>
		public override byte[] PackMessage()
		{
			int messageLength;
			if (mTrackerData.trackers.Count > 0)
			{
				messageLength = MESSAGE_HEADER_SIZE + mTrackerData.trackers.Count * EACH_DEVICE_INFO_SIZE_VER1 + DATA_CHECKSUM_SIZE;
			}
			else
			{
				messageLength = MESSAGE_HEADER_SIZE;
			}
			// The buffer is reallocated only when the length changes, and it is cleared either
			// way. Clearing makes unused bytes, such as the tail of a serial shorter than 12
			// characters, come out as zero.
			if (MessageData.Length != messageLength)
			{
				MessageData = new byte[messageLength];
			}
			Array.Clear(MessageData, 0, MessageData.Length);
			int startIndex = 0;
			try
			{
				// Header order: format version (0-5), tracker version (6-11), function (12),
				// timestamp double (13-20), frame-rate denominator (21) and numerator as float
				// (22-25), timecode hh/mm/ss/frame (26-29), device count (30), checksum (31).
				Pack_be8(MARS_MSG_FORMAT_VER.Major).CopyTo(MessageData, startIndex++);
				Pack_be8(MARS_MSG_FORMAT_VER.Minor).CopyTo(MessageData, startIndex++);
				Pack_be16(MARS_MSG_FORMAT_VER.Build).CopyTo(MessageData, startIndex);
				startIndex += INT_BE16;
				Pack_be16(MARS_MSG_FORMAT_VER.Revision).CopyTo(MessageData, startIndex);
				startIndex += INT_BE16;
				Pack_be8(mTrackerData.VersionMajor).CopyTo(MessageData, startIndex++);
				Pack_be8(mTrackerData.VersionMinor).CopyTo(MessageData, startIndex++);
				Pack_be16(mTrackerData.VersionBuild).CopyTo(MessageData, startIndex);
				startIndex += INT_BE16;
				Pack_be16(mTrackerData.VersionRevision).CopyTo(MessageData, startIndex);
				startIndex += INT_BE16;
				Pack_be8(mTrackerData.function).CopyTo(MessageData, startIndex++);
				Pack_double(mTrackerData.timing.ts).CopyTo(MessageData, startIndex);
				startIndex += DOUBLE_BYTES;
				Pack_be8(mTrackerData.timing.fr.denominator).CopyTo(MessageData, startIndex++);
				Pack_float((float)mTrackerData.timing.fr.numerator).CopyTo(MessageData, startIndex);
				startIndex += FLOAT_BYTES;
				Pack_be8(mTrackerData.timing.tc.hh).CopyTo(MessageData, startIndex++);
				Pack_be8(mTrackerData.timing.tc.mm).CopyTo(MessageData, startIndex++);
				Pack_be8(mTrackerData.timing.tc.ss).CopyTo(MessageData, startIndex++);
				Pack_be8(mTrackerData.timing.tc.frame).CopyTo(MessageData, startIndex++);
				// Written as one byte, so only the low 8 bits of the count are kept.
				Pack_be8(mTrackerData.trackers.Count).CopyTo(MessageData, startIndex++);
				// Covers bytes 0 to 30, so the device count has to be written before this line.
				MessageData[startIndex++] = CalculateCheckSum(MessageData, CHECKSUM_BASE, MESSAGE_HEADER_VER1);
				if (mTrackerData.trackers.Count > 0)
				{
					for (int i = 0; i < mTrackerData.trackers.Count; i++)
					{
						Pack_datetime(mTrackerData.trackers[i].timestamp).CopyTo(MessageData, startIndex);
						startIndex += DATETIME_BYTES;
						// Copies only the serial's own bytes; the rest of the 12-byte field keeps
						// the zeros left by Array.Clear.
						Pack_string(mTrackerData.trackers[i].serial).CopyTo(MessageData, startIndex);
						startIndex += SERIAL_NUMBER_BYTES;
						Pack_be8(mTrackerData.trackers[i].status).CopyTo(MessageData, startIndex++);
						Pack_double(mTrackerData.trackers[i].Tx).CopyTo(MessageData, startIndex);
						startIndex += DOUBLE_BYTES;
						Pack_double(mTrackerData.trackers[i].Ty).CopyTo(MessageData, startIndex);
						startIndex += DOUBLE_BYTES;
						Pack_double(mTrackerData.trackers[i].Tz).CopyTo(MessageData, startIndex);
						startIndex += DOUBLE_BYTES;
						Pack_double(mTrackerData.trackers[i].Rx).CopyTo(MessageData, startIndex);
						startIndex += DOUBLE_BYTES;
						Pack_double(mTrackerData.trackers[i].Ry).CopyTo(MessageData, startIndex);
						startIndex += DOUBLE_BYTES;
						Pack_double(mTrackerData.trackers[i].Rz).CopyTo(MessageData, startIndex);
						startIndex += DOUBLE_BYTES;
						Pack_double(mTrackerData.trackers[i].Rw).CopyTo(MessageData, startIndex);
						startIndex += DOUBLE_BYTES;
						// Enum fields such as coordinate and PortId are stored as their numeric
						// value in one byte.
						Pack_be8((int)mTrackerData.trackers[i].coordinate).CopyTo(MessageData, startIndex++);
						Pack_bool(mTrackerData.trackers[i].bFocus).CopyTo(MessageData, startIndex++);
						// Each lens value is a one-byte flag followed by a 3-byte big-endian
						// value, and both are written even when the flag is false.
						Pack_be24(mTrackerData.trackers[i].Focus).CopyTo(MessageData, startIndex);
						startIndex += INT_BE24;
						Pack_bool(mTrackerData.trackers[i].bZoom).CopyTo(MessageData, startIndex++);
						Pack_be24(mTrackerData.trackers[i].Zoom).CopyTo(MessageData, startIndex);
						startIndex += INT_BE24;
						Pack_bool(mTrackerData.trackers[i].bIris).CopyTo(MessageData, startIndex++);
						Pack_be24(mTrackerData.trackers[i].Iris).CopyTo(MessageData, startIndex);
						startIndex += INT_BE24;
						Pack_be8((int)mTrackerData.trackers[i].PortId).CopyTo(MessageData, startIndex++);
					}
					// XOR over the 91n device bytes starting at byte 32, stored in the last byte
					// of the buffer.
					MessageData[startIndex] = CalculateCheckSum(MessageData, MESSAGE_HEADER_SIZE, mTrackerData.trackers.Count * EACH_DEVICE_INFO_SIZE_VER1);
				}
			}
			catch (Exception ex)
			{
				// Exceptions are logged and not rethrown, so a failed pack still returns the
				// buffer as far as it was filled.
				logger.WriteLine(LoggerLevel.ERROR, $"Failed to packing mars message with exception : {ex}");
			}
			// A copy is returned because the next call clears and refills the same buffer.
			return (byte[])MessageData.Clone();
		}

		public override bool UnPackMessage(byte[] data, out UnpackResult result)
		{
			MessageFormat messageFormat = new MessageFormat();
			int startIndex = 0;
			// The six version bytes are needed before a layout can be chosen.
			if (data.Length < VERSION_BYTES)
			{
				result = UnpackResult.UNEXPECTED_DATA_LENGTH;
				return false;
			}
			int major = Unpack_be8(data, startIndex++);
			int minor = Unpack_be8(data, startIndex++);
			int build = Unpack_be16(data, startIndex);
			startIndex += INT_BE16;
			int revision = Unpack_be16(data, startIndex);
			startIndex += INT_BE16;
			// Bytes 0 to 5 hold the message format version; the tracker version read later starts
			// at byte 6.
			Version version = Version.Parse($"{major}.{minor}.{build}.{revision}");
			if (version > MARS_MSG_FORMAT_VER)
			{
				result = UnpackResult.UNSUPPORTED_VERSION;
				return false;
			}
			if (version == MARS_MSG_FORMAT_VER)
			{
				messageFormat.message_header = MESSAGE_HEADER_VER1;
				messageFormat.each_device_info_size = EACH_DEVICE_INFO_SIZE_VER1;
				messageFormat.num_devices_pos = NUM_DEVICES_POS_VER1;
			}
			// Requires the full header, including its checksum byte, before the device count at
			// byte 30 is used.
			if (data.Length < messageFormat.message_header + HEADER_CHECKSUM_SIZE || data[messageFormat.num_devices_pos] < 0)
			{
				result = UnpackResult.UNEXPECTED_DATA_LENGTH;
				return false;
			}
			// The XOR of bytes 0 to 30 must equal byte 31.
			if (!VerifyCheckSum(data, CHECKSUM_BASE, messageFormat.message_header))
			{
				result = UnpackResult.INCORRECT_HEADER_CHECKSUM;
				return false;
			}
			int devicesNum = data[messageFormat.num_devices_pos];
			if (devicesNum > 0)
			{
				// With devices, the length must match exactly; for example, 3 devices need 31 + 1
				// + 273 + 1 = 306 bytes. With no devices, bytes after the header are neither
				// checked nor read.
				if (data.Length != messageFormat.message_header + HEADER_CHECKSUM_SIZE + devicesNum * messageFormat.each_device_info_size + DATA_CHECKSUM_SIZE)
				{
					result = UnpackResult.UNEXPECTED_DATA_LENGTH;
					return false;
				}
				// The device checksum covers byte 32 up to the last byte, and the last byte holds
				// the XOR.
				if (!VerifyCheckSum(data, messageFormat.message_header + HEADER_CHECKSUM_SIZE, devicesNum * messageFormat.each_device_info_size))
				{
					result = UnpackResult.INCORRECT_DATA_CHECKSUM;
					return false;
				}
			}
			// startIndex is still 6 here, so these reads continue with the tracker version at
			// bytes 6 to 11, reusing the format-version variables.
			major = Unpack_be8(data, startIndex++);
			minor = Unpack_be8(data, startIndex++);
			build = Unpack_be16(data, startIndex);
			startIndex += INT_BE16;
			revision = Unpack_be16(data, startIndex);
			startIndex += INT_BE16;
			// A new TrackerData replaces the held one, so an object passed to SetTrackerData
			// earlier is left unchanged.
			mTrackerData = new TrackerData(major, minor, build, revision);
			mTrackerData.function = Unpack_be8(data, startIndex++);
			mTrackerData.timing.ts = Unpack_double(data, startIndex);
			startIndex += DOUBLE_BYTES;
			mTrackerData.timing.fr.denominator = Unpack_be8(data, startIndex++);
			mTrackerData.timing.fr.numerator = Unpack_float(data, startIndex);
			startIndex += FLOAT_BYTES;
			mTrackerData.timing.tc.hh = Unpack_be8(data, startIndex++);
			mTrackerData.timing.tc.mm = Unpack_be8(data, startIndex++);
			mTrackerData.timing.tc.ss = Unpack_be8(data, startIndex++);
			mTrackerData.timing.tc.frame = Unpack_be8(data, startIndex++);
			// Skips the device count (byte 30, already read as devicesNum) and the header checksum
			// (byte 31), which leaves startIndex at 32.
			startIndex++;
			startIndex++;
			if (devicesNum > 0)
			{
				for (int i = 0; i < devicesNum; i++)
				{
					DateTime timestamp = Unpack_datetime(data, startIndex);
					startIndex += DATETIME_BYTES;
					// A serial shorter than 12 characters comes back with trailing '\0' characters
					// from the zero padding.
					string serial = Unpack_string(data, startIndex, SERIAL_NUMBER_BYTES);
					startIndex += SERIAL_NUMBER_BYTES;
					int status = Unpack_be8(data, startIndex++);
					double tx = Unpack_double(data, startIndex);
					startIndex += DOUBLE_BYTES;
					double ty = Unpack_double(data, startIndex);
					startIndex += DOUBLE_BYTES;
					double tz = Unpack_double(data, startIndex);
					startIndex += DOUBLE_BYTES;
					double rx = Unpack_double(data, startIndex);
					startIndex += DOUBLE_BYTES;
					double ry = Unpack_double(data, startIndex);
					startIndex += DOUBLE_BYTES;
					double rz = Unpack_double(data, startIndex);
					startIndex += DOUBLE_BYTES;
					double rw = Unpack_double(data, startIndex);
					startIndex += DOUBLE_BYTES;
					// Position, rotation and serial go through the Pose constructor; the remaining
					// fields are assigned in the order they were packed.
					Pose pose = new Pose(tx, ty, tz, rx, ry, rz, rw, serial);
					pose.timestamp = timestamp;
					pose.status = status;
					pose.coordinate = (Pose.COORDINATE)Unpack_be8(data, startIndex++);
					pose.bFocus = Unpack_bool(data, startIndex++);
					pose.Focus = Unpack_be24(data, startIndex);
					startIndex += INT_BE24;
					pose.bZoom = Unpack_bool(data, startIndex++);
					pose.Zoom = Unpack_be24(data, startIndex);
					startIndex += INT_BE24;
					pose.bIris = Unpack_bool(data, startIndex++);
					pose.Iris = Unpack_be24(data, startIndex);
					startIndex += INT_BE24;
					// Cast straight from the stored byte, like coordinate above.
					pose.PortId = (PortState)Unpack_be8(data, startIndex++);
					mTrackerData.trackers.Add(pose);
				}
			}
			result = UnpackResult.SUCCESS;
			return true;
		}

		/// <summary>
		/// Stores the reference, not a copy, so changes made to the object before the next
		/// PackMessage appear in that message.
		/// </summary>
		public void SetTrackerData(TrackerData TrackerData)
		{
			mTrackerData = TrackerData;
		}

		/// <summary>
		/// After a successful UnPackMessage, this returns the newly decoded object.
		/// </summary>
		public TrackerData GetTrackerData()
		{
			return mTrackerData;
		}
	}
}

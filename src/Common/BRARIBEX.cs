/*
 * Holds the data for one frame of tracking output and the pose of each device in it. TrackerData
 * groups a frame's four version numbers, an integer function value, its timing and two pose lists.
 * TimeData nests a frame-rate pair and a timecode. Pose carries a position, a quaternion, raw
 * copies of both, lens values and a port, and can build a left-handed copy of itself.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace PathRecorder.Common
{
    /// <summary>
    /// The Mars port byte: port n is device slot n, six trackers then four base stations.
    /// </summary>
    public enum PortState
    {
        TRACKER1,
        TRACKER2,
        TRACKER3,
        TRACKER4,
        TRACKER5,
        TRACKER6,
        /// <summary>
        /// Members take implicit values, so BASE_STATION1 is 6 and BASE_STATION4 is 9; inserting or
        /// reordering members changes which port byte maps to which slot.
        /// </summary>
        BASE_STATION1,
        BASE_STATION2,
        BASE_STATION3,
        BASE_STATION4
    }

    /// <summary>
    /// What the payloads of a tool stream hold; written as one byte in the tool header.
    /// </summary>
    public enum enDataType
    {
        /// <summary>
        /// Default is 0, the value an unset field of this type holds. The byte written is the
        /// member's position, so inserting a member shifts every later value.
        /// </summary>
        Default,
        Calibration,
        ToolCalibration
    }

    /// <summary>
    /// A freshly built instance always has non-null timing and two empty pose lists, whichever
    /// constructor ran, though the public setters can replace them later. The processed poses go in
    /// trackers and the raw ones in TrackersRaw.
    /// </summary>
    internal class TrackerData
    {
        public int function { get; set; }

        public TimeData timing { get; set; }

        public List<Pose> trackers { get; set; }
        public List<Pose> TrackersRaw { get; set; }

        /// <summary>
        /// System.Text.Json uses this constructor when deserializing and binds the four parameters
        /// to the Version properties by name. Those properties have no setters, so this constructor
        /// is the only place they get values.
        /// </summary>
        [System.Text.Json.Serialization.JsonConstructor]
        public TrackerData(int versionMajor, int versionMinor, int versionBuild, int versionRevision)
        {
            VersionMajor = versionMajor;
            VersionMinor = versionMinor;
            VersionBuild = versionBuild;
            VersionRevision = versionRevision;

            timing = new TimeData();
            trackers = new List<Pose>();
            TrackersRaw = new List<Pose>();
        }

        public TrackerData() : this(0, 0, 0, 0)
        {
        }
        public int VersionMajor { get;  }
        public int VersionMinor { get;  }
        public int VersionBuild { get;  }
        public int VersionRevision { get;  }
    }

    internal class TimeData
    {
        public double ts { get; set; }

        public bool hasExternalInterrupt { get; set; } = false;

        public FrameData fr { get; set; }

        public Timecode tc { get; set; }

        /// <summary>
        /// Creates fr and tc up front, so a TimeData built here can be read down to its frame and
        /// timecode fields without null checks.
        /// </summary>
        public TimeData()
        {
            fr = new FrameData();
            tc = new Timecode();
        }
    }
    internal class FrameData
    {
        public int denominator { get; set; }

        public double numerator { get; set; }
    }
    internal class Timecode
    {
        public bool hasLTC { get; set; }
        public int hh { get; set; }
        public int mm { get; set; }
        public int ss { get; set; }
        public int frame { get; set; }
    }

    /// <summary>
    /// Tx..Tz hold the position and Rx..Rw the quaternion, with Rw as the scalar part. The _raw
    /// fields are separate copies that the coordinate conversion carries over unchanged. With
    /// default System.Text.Json options, the public field timestamp is skipped, because only
    /// properties are serialized.
    /// </summary>
    public class Pose
    {
        public enum COORDINATE
        {
            RIGHT = 0,
            LEFT = 1
        }
        /// <summary>
        /// Only the eight- and ten-argument constructors set this. Otherwise it stays null.
        /// </summary>
        public string serial { get; set; } = null;
        public int status { get; set; }
        public double Tx { get; set; }
        public double Ty { get; set; }
        public double Tz { get; set; }
        public double Rx { get; set; }
        public double Ry { get; set; }
        public double Rz { get; set; }
        public double Rw { get; set; }
        public double Tx_raw { get; set; }
        public double Ty_raw { get; set; }
        public double Tz_raw { get; set; }
        public double Rx_raw { get; set; }
        public double Ry_raw { get; set; }
        public double Rz_raw { get; set; }
        public double Rw_raw { get; set; }
        public COORDINATE coordinate { get; set; }
        public bool bFocus { get; set; }
        public int Focus { get; set; }
        public bool bZoom { get; set; }
        public int Zoom { get; set; }
        public bool bIris { get; set; }
        public int Iris { get; set; }
        public PortState PortId { get; set; }
        public DateTime timestamp;
        public Pose()
        {
            this.coordinate = COORDINATE.RIGHT;
        }
        /// <summary>
        /// Status, raw values, lens data, timestamp (DateTime.MinValue) and PortId (TRACKER1, value
        /// 0) keep their defaults here. Only the chained constructors below fill serial, timestamp
        /// and port.
        /// </summary>
        public Pose(double Tx, double Ty, double Tz
            , double Rx, double Ry, double Rz, double Rw)
        {
            this.coordinate = COORDINATE.RIGHT;
            this.Tx = Tx;
            this.Ty = Ty;
            this.Tz = Tz;
            this.Rx = Rx;
            this.Ry = Ry;
            this.Rz = Rz;
            this.Rw = Rw;
        }
        public Pose(double Tx, double Ty, double Tz
            , double Rx, double Ry, double Rz, double Rw, string serial) : this(Tx, Ty, Tz, Rx, Ry, Rz, Rw)
        {
            this.serial = serial;
        }
        public Pose(double Tx, double Ty, double Tz
            , double Rx, double Ry, double Rz, double Rw
            , string serial
            , DateTime timestamp
            , PortState Port) : this(Tx, Ty, Tz, Rx, Ry, Rz, Rw, serial)
        {
            this.timestamp = timestamp;
            this.PortId = Port;
        }

        /// <summary>
        /// When the pose is already LEFT, this returns the same instance and not a copy, so changes
        /// to the result also change this pose. There is no conversion back to RIGHT.
        /// </summary>
        public Pose ToLeftCoordinate()
        {
            if (coordinate == COORDINATE.LEFT)
                return this;

            // Translation (x, y, z) becomes (z, −x, y), so (1, 2, 3) becomes (3, −1, 2). The
            // quaternion becomes (−Rz, Rx, −Ry, Rw). Status, raw values and lens data are kept.
            return new Pose(this.Tz, -this.Tx, this.Ty
                    , -1 * this.Rz, 1 * this.Rx, -1 * this.Ry, 1 * this.Rw, this.serial, this.timestamp, this.PortId)
            {
                coordinate = COORDINATE.LEFT, status = this.status,
                Tx_raw = this.Tx_raw, Ty_raw = this.Ty_raw, Tz_raw = this.Tz_raw,
                Rx_raw = this.Rx_raw, Ry_raw = this.Ry_raw, Rz_raw = this.Rz_raw, Rw_raw = this.Rw_raw,
                bFocus = this.bFocus, Focus = this.Focus, bZoom = this.bZoom, Zoom = this.Zoom, bIris = this.bIris, Iris = this.Iris
            };
        }

        /// <summary>
        /// Sets the three lens flags and their values together, with no range check. Each flag is
        /// stored independently of its value.
        /// </summary>
        public void SetLenData(bool bFocus, int Focus, bool bZoom, int Zoom, bool bIris, int Iris)
        {
            this.bFocus = bFocus;
            this.Focus = Focus;
            this.bZoom = bZoom;
            this.Zoom = Zoom;
            this.bIris = bIris;
            this.Iris = Iris;
        }
    }

}

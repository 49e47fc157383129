using System.Collections.Generic;
using System.Text.Json;
using System.Windows.Media.Media3D;
using PathRecorder.Common;
using PathRecorder.Services.VisualizeConvert.Interface;

namespace PathRecorder.Services.VisualizeConvert
{
    /// <summary>
    /// Turns a stream frame (a TrackerData serialized as JSON, live or from FBX playback) into
    /// poses on the 3D view, each device found by its Mars port.
    /// </summary>
    class VisualizeConverter
    {
        private const string TAG = "VisualizeConverter";
        private readonly LoggerAPI logger = new LoggerAPI(TAG);
        private readonly IVisual3DViewModel visual3DViewModel;

        public VisualizeConverter(IVisual3DViewModel visual3DViewModel)
        {
            this.visual3DViewModel = visual3DViewModel;
        }

        /// <summary>
        /// Returns the frame's data, or null for "", null, "Failed" or a string that is no frame.
        /// </summary>
        public TrackerData Convert(string frame)
        {
            if (string.IsNullOrEmpty(frame) || frame == "Failed")
            {
                return null;
            }
            TrackerData data;
            try
            {
                data = JsonSerializer.Deserialize<TrackerData>(frame);
            }
            catch (JsonException ex)
            {
                logger.WriteLine(LoggerLevel.ERROR, $"Not a frame: {ex.Message}");
                return null;
            }
            if (data?.trackers == null)
            {
                return null;
            }

            Dictionary<VR_DEVICES, Visual3DPose> poseList = new Dictionary<VR_DEVICES, Visual3DPose>();
            foreach (Pose pose in data.trackers)
            {
                // Only the ports that name a device slot are drawn.
                if (pose.PortId < PortState.TRACKER1 || pose.PortId > PortState.BASE_STATION4)
                {
                    continue;
                }
                poseList[(VR_DEVICES)pose.PortId] = new Visual3DPose()
                {
                    Tx = pose.Tx,
                    Ty = pose.Ty,
                    Tz = pose.Tz,
                    Quat = new Quaternion(pose.Rx, pose.Ry, pose.Rz, pose.Rw)
                };
            }
            visual3DViewModel.DoSetPose(poseList);
            return data;
        }
    }
}

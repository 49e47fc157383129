using System.Collections.Generic;

namespace PathRecorder.Services.VisualizeConvert.Interface
{
    /// <summary>
    /// Device slots: six trackers, then four base stations, numbered as the Mars ports
    /// (PortState). BS1 to BS3 are other names of BASE_STATION1 to BASE_STATION3.
    /// </summary>
    public enum VR_DEVICES
    {
        TRACKER1 = 0,
        TRACKER2,
        TRACKER3,
        TRACKER4,
        TRACKER5,
        TRACKER6,
        BASE_STATION1,
        BASE_STATION2,
        BASE_STATION3,
        BASE_STATION4,
        HMD,
        BS1 = BASE_STATION1,
        BS2 = BASE_STATION2,
        BS3 = BASE_STATION3
    }

    /// <summary>
    /// What the 3D view offers the converter and the main window.
    /// </summary>
    public interface IVisual3DViewModel
    {
        bool EnableDevices(VR_DEVICES index, bool enable);

        Visual3DPose GetPose(VR_DEVICES index);

        bool SetPose(VR_DEVICES index, Visual3DPose pose);

        void DoSetPose(Dictionary<VR_DEVICES, Visual3DPose> poseList);

        void ClearPath();
    }
}

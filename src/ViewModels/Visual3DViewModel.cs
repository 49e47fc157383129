/*
 * View model that keeps one VRDevice per tracker and per base station and exposes their 3D content
 * as five Model3DGroup properties. Model holds the model and live path of each enabled device, and
 * BS1AreaModel to BS4AreaModel each hold one base station's area model. Poses arrive through
 * DoSetPose, which hands the work to the UI dispatcher and calls SetPose for each device. Enabling
 * or disabling a device rebuilds all groups in UpdateModel and raises change notifications.
 * Tracker enum values index the array directly, and base-station values are shifted to follow the
 * NumTrackers tracker slots.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using HelixToolkit.Wpf;
using PathRecorder.Common;
using PathRecorder.Model;
using PathRecorder.Services.VisualizeConvert;
using PathRecorder.Services.VisualizeConvert.Interface;
using static PathRecorder.Services.VisualizeConvert.Interface.IVisual3DViewModel;

namespace PathRecorder.ViewModels
{
    class Visual3DViewModel : ViewModelBase, IVisual3DViewModel
    {
        private readonly LoggerAPI logger;
        private const string TAG = "Visual3DViewModel";
        /// <summary>
        /// Volatile so that the double-checked lock in GetInstance publishes a fully built instance
        /// to other threads.
        /// </summary>
        private static volatile Visual3DViewModel instance = null;
        private static readonly object singletonLock = new object();

        public static Visual3DViewModel GetInstance()
        {
            if (instance == null)
            {
                lock (singletonLock)
                {
                    //兌換lock內部時，必須再次確認instance物件是否確定為null
                    if (instance == null)
                    {
                        instance = new Visual3DViewModel();
                    }
                }
            }
            return instance;
        }

        public Model3DGroup Model { get; set; }
        public Model3DGroup BS1AreaModel { get; set; }
        public Model3DGroup BS2AreaModel { get; set; }
        public Model3DGroup BS3AreaModel { get; set; }
        public Model3DGroup BS4AreaModel { get; set; }
        /// <summary>
        /// Trackers fill slots 0 to NumTrackers-1, and base stations fill the slots after them in
        /// enum order, starting at BASE_STATION1.
        /// </summary>
        public VRDevice[] mVRdevice;
        internal readonly int NumTrackers = Common.BRARIBEX.BRARIBEXConstant.TRACKER_MAX;
        internal readonly int NumBasestations = Common.BRARIBEX.BRARIBEXConstant.BASESTATION_MAX;

        public Visual3DViewModel()
        {
            logger = new LoggerAPI(TAG);
            mVRdevice = new VRDevice[NumTrackers + NumBasestations];

            Model = new Model3DGroup();
            BS1AreaModel = new Model3DGroup();
            BS2AreaModel = new Model3DGroup();
            BS3AreaModel = new Model3DGroup();
            BS4AreaModel = new Model3DGroup();

            // Tracker slots get the enum value equal to their index, and base-station slots get
            // consecutive values from BASE_STATION1, matching the slot mapping used by
            // EnableDevices, GetPose and SetPose.
            VR_DEVICES BSIndex = VR_DEVICES.BASE_STATION1;
            for (int i = 0; i < mVRdevice.Length; i++)
            {
                if (i < NumTrackers)
                {
                    mVRdevice[i] = new VRDevice((VR_DEVICES)i);
                }
                else if ((int)BSIndex - (int)VR_DEVICES.BASE_STATION1 <= NumBasestations)
                {
                    mVRdevice[i] = new VRDevice(BSIndex);
                    BSIndex += 1;
                }
            }
        }
        public ICommand EnableCuttingPlanesCmd
        {    
            get
            {
                return new DelegateCommand(obj =>
                {
                    logger.WriteLine(LoggerLevel.LOG, $"EnableCuttingPlanes: {obj}");
                    // obj must be a boxed bool; the cast through Nullable<bool> throws when obj is
                    // null or of any other type.
                    EnableCutPlanes = (bool)(obj as Nullable<bool>);
                });
            }
        }
        private bool mEnableCutPlanes;
        public bool EnableCutPlanes
        {
            get
            {
                return mEnableCutPlanes;
            }

            set
            {
                mEnableCutPlanes = value;
                // Raised on every assignment, even when the value is unchanged.
                OnPropertyChanged("EnableCutPlanes");
            }
        }
        public bool EnableDevices(VR_DEVICES index, bool enable)
        {
            if (enable)
            {
                logger.WriteLine(LoggerLevel.LOG, $"Interface Enable Devices {index} : {enable}");
            }

            // Map the enum to an array slot. With NumTrackers = 6, BASE_STATION2 maps to slot 6 +
            // 1 = 7.
            VR_DEVICES i = index;
            if(index >= VR_DEVICES.BASE_STATION1)
            {
                i -= VR_DEVICES.BASE_STATION1;
                i += NumTrackers;
            }

            // The model is rebuilt only when the enable state actually changes; the method returns
            // true either way.
            if (mVRdevice[(int)i].Enable != enable)
            {
                mVRdevice[(int)i].Enable = enable;
                UpdateModel();
            }

            return true;
        }
        public Visual3DPose GetPose(VR_DEVICES index)
        {
            Visual3DPose pose = new Visual3DPose();

            // Uses the same enum-to-slot mapping as EnableDevices. A disabled device yields a
            // default Visual3DPose with no values copied.
            if (index >= VR_DEVICES.BASE_STATION1)
            {
                index -= VR_DEVICES.BASE_STATION1;
                index += NumTrackers;
            }

            if (mVRdevice[(int)index].Enable) 
            {
                pose.Tx = mVRdevice[(int)index].Pos.OffsetX;
                pose.Ty = mVRdevice[(int)index].Pos.OffsetY;
                pose.Tz = mVRdevice[(int)index].Pos.OffsetZ;
                // The as-cast expects the RotQuat transform to carry a QuaternionRotation3D.
                pose.Quat = (mVRdevice[(int)index].RotQuat.Rotation as QuaternionRotation3D).Quaternion;
            }
            return pose;
        }
        public bool SetPose(VR_DEVICES index, Visual3DPose pose)
        {
            int i = (int)index;
            if (index >= VR_DEVICES.BASE_STATION1)
            {
                i -= (int)VR_DEVICES.BASE_STATION1;
                i += NumTrackers;
            }

            // Incoming positions are scaled by 10 before they are shown and added to the trace;
            // for example, Tx = 0.25 becomes OffsetX 2.5.
            mVRdevice[i].Pos.OffsetX = pose.Tx * 10;
            mVRdevice[i].Pos.OffsetY = pose.Ty * 10;
            mVRdevice[i].Pos.OffsetZ = pose.Tz * 10;
            mVRdevice[i].AddTracePoint(new Point3D(pose.Tx * 10, pose.Ty * 10, pose.Tz * 10));
            (mVRdevice[i].RotQuat.Rotation as QuaternionRotation3D).Quaternion = pose.Quat;

            // Only base-station poses trigger this. The two flips leave EnableCutPlanes at its old
            // value but raise two change notifications, while tracker poses raise none.
            if (index >= VR_DEVICES.BASE_STATION1)
            {
                /* toggle EnableCutPlanes twice to force sync stuff */
                EnableCutPlanes = !EnableCutPlanes;
                EnableCutPlanes = !EnableCutPlanes;
            }
            return true;
        }
        public void ClearPath()
        {
            // Queued asynchronously to the UI dispatcher, so the trace paths are not yet empty
            // when ClearPath returns.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (var n in mVRdevice)
                {
                    n.ClearTracePoint();
                }
            }));
        }
        public void DoSetPose(Dictionary<VR_DEVICES, Visual3DPose> poseList)
        {
            // The ?. skips the update when there is no Application. The dictionary is read only
            // when the queued action runs, so changes made to it before then are seen.
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (var n in poseList)
                {
                    SetPose(n.Key, n.Value);
                }
            }));
        }
        public void UpdateModel()
        {
            // All five groups are emptied and refilled from scratch, so a disabled device simply
            // drops out and the order in which devices were enabled has no effect.
            Model.Children.Clear();
            BS1AreaModel.Children.Clear();
            BS2AreaModel.Children.Clear();
            BS3AreaModel.Children.Clear();
            BS4AreaModel.Children.Clear();
            for (int i = 0; i < mVRdevice.Length; i++)
            {
                if (mVRdevice[i].Enable)
                {
                    // A device without a model still contributes its base-station area, because
                    // that check is separate.
                    if (mVRdevice[i].Model != null)
                    {
                        Model.Children.Add(mVRdevice[i].Model);
                        Model.Children.Add(mVRdevice[i].RealTimePathModel.Content);
                    }
                    if(mVRdevice[i].deviceID >= VR_DEVICES.BASE_STATION1)
                    {
                        switch (mVRdevice[i].deviceID)
                        {
                            case VR_DEVICES.BASE_STATION1:
                                BS1AreaModel.Children.Add(mVRdevice[i].BaseAreaModel);
                                break;
                            case VR_DEVICES.BASE_STATION2:
                                BS2AreaModel.Children.Add(mVRdevice[i].BaseAreaModel);
                                break;
                            case VR_DEVICES.BASE_STATION3:
                                BS3AreaModel.Children.Add(mVRdevice[i].BaseAreaModel);
                                break;
                            case VR_DEVICES.BASE_STATION4:
                                BS4AreaModel.Children.Add(mVRdevice[i].BaseAreaModel);
                                break;
                        }
                    }
                }
            }
            // A notification is raised by name for each group so that bindings pick up the rebuilt
            // content.
            OnPropertyChanged("Model");
            OnPropertyChanged("BS1AreaModel");
            OnPropertyChanged("BS2AreaModel");
            OnPropertyChanged("BS3AreaModel");
            OnPropertyChanged("BS4AreaModel");
        }
    }
}

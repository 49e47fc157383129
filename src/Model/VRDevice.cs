/*
 * Represents one tracked device as 3D scene content. It lazily builds the device's model, the
 * rotation, translation and scale parts of its transform, and a line visual for its path, choosing
 * each by device ID. Setting a transform part, or enabling the device, rebuilds the transform
 * group and applies it to the model and, for base stations, to the area model as well.
 * AddTracePoint grows the path by one segment each time the device has moved at least minDistance
 * from the last kept point, and drops the oldest segment once the list passes its cap.
 * ClearTracePoint empties the path and resets the state that AddTracePoint relies on.
 */
using HelixToolkit.Wpf;
using PathRecorder.Common.BRARIBEX;
using PathRecorder.Services.VisualizeConvert.Interface;
using PathRecorder.Common;
using System.Windows;
using System.Windows.Media.Media3D;
using System.Windows.Media;

namespace PathRecorder.Model
{
    internal class VRDevice
	{
        private bool mEnable = false;

		private Transform3DGroup mTransform = null;
		/// <summary>
		/// Fixed at construction. It selects the model, path colour and area model, and whether the
		/// transform also moves an area model.
		/// </summary>
		internal VR_DEVICES deviceID { get; }
        private RotateTransform3D mRotQuat = null;
        private TranslateTransform3D mPos = null;
        private ScaleTransform3D mScale = null;
        private Model3D mModel = null;
        private LinesVisual3D mRealTimePathModel = null;

        /// <summary>
        /// lastPoint is the last kept point and poseCount counts kept points. While poseCount is 0,
        /// the next point starts the path without drawing a segment.
        /// </summary>
        private Point3D lastPoint = new Point3D();
        private int poseCount = 0;
        // Minimum distance between captured points.
        private const double minDistance = 0.05; // 5cm
        // Minimum distance squared between captured points.
        private const double minDistanceSquared = minDistance * minDistance;
        // Maximum number of path points kept before the oldest segment is dropped.
        private const int maxPathPointCount = 30000; 

        /// <summary>
        /// Guards the path's point list in AddTracePoint and ClearTracePoint.
        /// </summary>
        private object traceLock = new object();


        public VRDevice(VR_DEVICES deviceID)
		{
			this.deviceID = deviceID;
		}

        /// <summary>
        /// Setting true always rebuilds the transform, even when the device was already enabled.
        /// Setting false leaves the model's transform as it is.
        /// </summary>
        public bool Enable
        {
            get
            {
                return this.mEnable;
            }
            set
            {
                if (this.mEnable != value)
                    this.mEnable = value;

                if (mEnable)
                    UpdateTransform();
            }
        }
		/// <summary>
		/// Created once and reused. UpdateTransform refills its Children, so the model keeps
		/// pointing at the same group.
		/// </summary>
		public Transform3DGroup Transform
		{
			get
			{
				if (this.mTransform == null)
				{
                    this.mTransform = new Transform3DGroup();
                 
                }
                return this.mTransform;
			}
		}

        /// <summary>
        /// Every device ID gets an identity QuaternionRotation3D. The getter never returns null;
        /// only the setter triggers a rebuild, and assigning the same instance again skips it.
        /// </summary>
        public RotateTransform3D RotQuat 
        { 
            get
            {
                if (this.mRotQuat == null)
                {
                    switch (deviceID)
                    {
                        case VR_DEVICES.HMD:
                            {
                                mRotQuat = new RotateTransform3D(new QuaternionRotation3D());
                            }
                            break;
                        case VR_DEVICES.TRACKER1:
                        case VR_DEVICES.TRACKER2:
                        case VR_DEVICES.TRACKER3:
                        default:
                            {
                                mRotQuat = new RotateTransform3D(new QuaternionRotation3D());
                            }
                            break;
                    }
                }
                return this.mRotQuat;
            }

            set
            {
                if(this.mRotQuat == value) return;

                this.mRotQuat = value;
                UpdateTransform();
            }
        
        }
        public TranslateTransform3D Pos
        {
            get
            {
                if (this.mPos == null)
                {
                    mPos = new TranslateTransform3D();
                }
                return this.mPos;
            }
            set
            {
                if(this.mPos == value) return;

                this.mPos = value;
                UpdateTransform();
            }
        }
        public ScaleTransform3D Scale
        {
            get
            {
                if (this.mScale == null)
                {
                    switch (deviceID)
                    {
                        case VR_DEVICES.HMD:
                            {
                                this.mScale = new ScaleTransform3D();
                            }
                            break;

                        case VR_DEVICES.BS1:
                        case VR_DEVICES.BS2:
                        case VR_DEVICES.BS3:
                        case VR_DEVICES.BASE_STATION4:
                            {
                                this.mScale = new ScaleTransform3D();
                            }
                            break;
                        default:
                            {
                                this.mScale = new ScaleTransform3D();
                            }
                            break;
                    }
                }

                return this.mScale;
            }
            set
            {
                if(this.mScale == value) return;

                this.mScale = value;
                UpdateTransform();
            }
        }

        /// <summary>
        /// Transform3DGroup applies its children in order: rotation, then translation, then scale.
        /// The scale therefore also multiplies the position: Pos (1, 0, 0) with a scale of 2 places
        /// the model at (2, 0, 0). The getters create missing parts, so all three are always added.
        /// </summary>
        private void UpdateTransform()
        {
            this.Transform.Children.Clear();
            
            if (RotQuat != null)
                this.Transform.Children.Add(this.RotQuat);

            if(Pos != null)
                this.Transform.Children.Add(this.Pos);

            if(Scale != null)
                this.Transform.Children.Add(this.Scale);

            this.Model.Transform = this.Transform;
            // Base stations move their coverage-area model with the same group, keeping the two
            // aligned.
            switch(deviceID)
            {
                case VR_DEVICES.BS1:
                case VR_DEVICES.BS2:
                case VR_DEVICES.BS3:
                case VR_DEVICES.BASE_STATION4:
                    {
                        if(BaseAreaModel != null)
                            BaseAreaModel.Transform = this.Transform;
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Built on first read: HMD gets the rover model, trackers the tracker model, and base
        /// stations the base-station model. Any other ID leaves it null.
        /// </summary>
        public Model3D Model
        {
            get
            {
                if (this.mModel == null)
                {
                    switch (deviceID)
                    {
                        case VR_DEVICES.HMD:
                            {
                                this.mModel = BRARIBEX3DModelLoader.GetRoverModel();
                            }
                            break;

                        case VR_DEVICES.TRACKER1:
                        case VR_DEVICES.TRACKER2:
                        case VR_DEVICES.TRACKER3:
                        case VR_DEVICES.TRACKER4:
                        case VR_DEVICES.TRACKER5:
                        case VR_DEVICES.TRACKER6:
                            {
                                this.mModel = BRARIBEX3DModelLoader.GetTrackerModel();
                            }
                            break;
                        case VR_DEVICES.BS1:
                        case VR_DEVICES.BS2:
                        case VR_DEVICES.BS3:
                        case VR_DEVICES.BASE_STATION4:
                            {
                                this.mModel = BRARIBEX3DModelLoader.GetBaseStationModel();
                            }
                            break;


                        default:
                            break;
                    }
                }
                return this.mModel;

            }
        }

        /// <summary>
        /// Colours are read from application resources by key, so the first read needs the WPF
        /// application's resources to be loaded.
        /// </summary>
        public LinesVisual3D RealTimePathModel
        {
            get
            {
                if(this.mRealTimePathModel == null)
                {
                    this.mRealTimePathModel = new LinesVisual3D();
                    switch(deviceID)
                    {
                        case VR_DEVICES.HMD:
                        default:
                            this.mRealTimePathModel.Color = (Color)Application.Current.Resources["Yellow_50"];
                            break;
                        case VR_DEVICES.TRACKER1:
                            this.mRealTimePathModel.Color = (Color)Application.Current.Resources["Yellow_50"];
                            break;
                        case VR_DEVICES.TRACKER2:
                            this.mRealTimePathModel.Color = (Color)Application.Current.Resources["Green_50"];
                            break;
                        
                        case VR_DEVICES.TRACKER3:
                            this.mRealTimePathModel.Color = (Color)Application.Current.Resources["Cyan_50"];
                            break;
                        
                        case VR_DEVICES.TRACKER4:
                            this.mRealTimePathModel.Color = (Color)Application.Current.Resources["Purple_50"];
                            break;
                        case VR_DEVICES.TRACKER5:
                            this.mRealTimePathModel.Color = (Color)Application.Current.Resources["Pink_50"];
                            break;
                        case VR_DEVICES.TRACKER6:
                            this.mRealTimePathModel.Color = (Color)Application.Current.Resources["Red_30"];
                            break;
                        case VR_DEVICES.BS1:
                        case VR_DEVICES.BS2:
                        case VR_DEVICES.BS3:
                        case VR_DEVICES.BASE_STATION4:
                            {
                                this.mRealTimePathModel.Color = (Color)Application.Current.Resources["Neutral_50"];
                            }
                            break;
                    }
                    // Reuses minDistance as the line thickness, so changing that constant changes
                    // both.
                    this.mRealTimePathModel.Thickness = minDistance;
                }
                return this.mRealTimePathModel;
            }
        }

        /// <summary>
        /// Points are stored in pairs, one pair per segment, so each shared endpoint appears twice.
        /// For kept points A, B and C, the list becomes A, B, B, C.
        /// </summary>
        public void AddTracePoint(Point3D pos)
        {
            if (poseCount != 0)
            {
                // Comparing squared lengths avoids a square root: 0.05² = 0.0025. A skipped point
                // does not move lastPoint, so slow motion builds up until it is 0.05 from the last
                // kept point.
                if ((pos - this.lastPoint).LengthSquared < minDistanceSquared)
                    return; // No need to add.
            
                lock(traceLock)
                { 
                    // Drop the oldest segment once the path grows too long.
                    if (RealTimePathModel.Points.Count > maxPathPointCount)
                    {
                        RealTimePathModel.Points.RemoveAt(0);
                        RealTimePathModel.Points.RemoveAt(0);
                    }

                    RealTimePathModel.Points.Add(lastPoint);
                    RealTimePathModel.Points.Add(pos);
                }
            }

            lastPoint = pos;
            poseCount++;
        }
        /// <summary>
        /// After the reset, the next point starts a fresh path instead of joining the old last
        /// point.
        /// </summary>
        public void ClearTracePoint()
        {
            lock(traceLock)
            { 
                RealTimePathModel.Points.Clear();

                lastPoint = new Point3D();
                poseCount = 0;
            }
        }

        /// <summary>
        /// Only base stations get an area model; every other device gets null, which
        /// UpdateTransform checks for.
        /// </summary>
        public Model3D BaseAreaModel
        {
            get
            {
                if (this.mBaseAreaModel == null)
                {
                    switch (deviceID)
                    {
                        case VR_DEVICES.BS1:
                        case VR_DEVICES.BS2:
                        case VR_DEVICES.BS3:
                        case VR_DEVICES.BASE_STATION4:
                            {
                                this.mBaseAreaModel = BRARIBEX3DModelLoader.GetBaseStationAreaModel();
                            }
                            break;                        
                    }
                }
                return this.mBaseAreaModel;
            }
        }

        /// <summary>
        /// Backing field for BaseAreaModel, filled on first read for base stations only.
        /// </summary>
        private Model3D mBaseAreaModel = null;
   }
}

using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using PathRecorder.Common;
using PathRecorder.Common.BRARIBEX;
using PathRecorder.Model;
using PathRecorder.Services;
using PathRecorder.Services.VisualizeConvert;
using PathRecorder.Services.VisualizeConvert.Interface;

namespace PathRecorder.ViewModels
{
    /// <summary>
    /// The main window: streams live Mars frames (or plays an .fbx file) onto the 3D view and
    /// shows a row of values for each device.
    /// </summary>
    class MainViewModel : ViewModelBase
    {
        private readonly LoggerAPI logger;
        private const string TAG = "MainViewModel";
        private readonly bool mDirectShow;
        private readonly Visual3DViewModel visual3DViewModel;
        private readonly VisualizeConverter converter;
        private readonly DispatcherTimer streamTimer;
        private readonly bool[] mSeenDevices;

        public MainViewModel(bool directShow, string ipOrPath, string port)
        {
            logger = new LoggerAPI(TAG);
            logger.WriteLine(LoggerLevel.LOG, $"MainViewModel, directShow: {directShow}");
            mDirectShow = directShow;
            visual3DViewModel = Visual3DViewModel.GetInstance();
            converter = new VisualizeConverter(visual3DViewModel);

            int deviceCount = BRARIBEXConstant.TRACKER_MAX + BRARIBEXConstant.BASESTATION_MAX;
            mSeenDevices = new bool[deviceCount];
            PortInfos = new ObservableCollection<PortInfo>();
            for (int i = 0; i < deviceCount; i++)
            {
                PortInfos.Add(new PortInfo((VR_DEVICES)i) { CheckBoxVis = Visibility.Hidden, EnableDevices = OnEnableDevices });
            }
            SetTabName("Tracker");
            LiveVis = directShow ? Visibility.Collapsed : Visibility.Visible;
            ViewOnlyVis = directShow ? Visibility.Visible : Visibility.Collapsed;

            if (directShow)
            {
                FilePath = ipOrPath;
                Task.Run(() => ServiceManager.DoFBXImportStream(ipOrPath,
                    frame => Application.Current?.Dispatcher.Invoke(() => ShowFrame(frame))));
            }
            else
            {
                ConnectInfo = new ConnectInfo() { IpAddress = ipOrPath, PortNumber = port };
                ServiceManager.DoRealTimeStreamStart();
                streamTimer = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(1000.0 / 60) };
                streamTimer.Tick += (s, e) => PollStream();
                streamTimer.Start();
            }
        }

        public ConnectInfo ConnectInfo { get; }
        public ObservableCollection<PortInfo> PortInfos { get; }
        public Visibility LiveVis { get; }
        public Visibility ViewOnlyVis { get; }
        public string FilePath { get; }

        private string mTotalTime;
        public string TotalTime
        {
            get { return mTotalTime; }
            set
            {
                mTotalTime = value;
                OnPropertyChanged("TotalTime");
            }
        }

        private void PollStream()
        {
            ShowFrame(ServiceManager.DoGetRealTimeStream());
        }

        /// <summary>
        /// Puts a frame on the 3D view and the device rows; a device seen for the first time is
        /// switched on. Returns the frame's data, null when it is no frame.
        /// </summary>
        private TrackerData ShowFrame(string frame)
        {
            TrackerData data = converter.Convert(frame);
            if (data == null)
            {
                return null;
            }
            if (mDirectShow && string.IsNullOrEmpty(TotalTime))
            {
                double totalTime = ServiceManager.DoGetTotalTime();
                if (totalTime > 0)
                {
                    TotalTime = TimeSpan.FromSeconds(totalTime).ToString(@"hh\:mm\:ss\.ff");
                }
            }
            foreach (Pose pose in data.trackers)
            {
                int slot = (int)pose.PortId;
                if (slot < 0 || slot >= PortInfos.Count)
                {
                    continue;
                }
                PortInfo row = PortInfos[slot];
                if (!mSeenDevices[slot])
                {
                    mSeenDevices[slot] = true;
                    row.CheckBoxVis = Visibility.Visible;
                    OnEnableDevices(true, row.Devices);
                }
                row.Tx = pose.Tx.ToString("F3");
                row.Ty = pose.Ty.ToString("F3");
                row.Tz = pose.Tz.ToString("F3");
                // Euler angles of the quaternion, X then Y then Z, in degrees.
                double x = pose.Rx, y = pose.Ry, z = pose.Rz, w = pose.Rw;
                row.Rx = ToDegrees(Math.Atan2(2 * (w * x + y * z), 1 - 2 * (x * x + y * y)));
                row.Ry = ToDegrees(Math.Asin(Math.Clamp(2 * (w * y - z * x), -1, 1)));
                row.Rz = ToDegrees(Math.Atan2(2 * (w * z + x * y), 1 - 2 * (y * y + z * z)));
            }
            return data;
        }

        private static string ToDegrees(double radians)
        {
            return (radians * 180 / Math.PI).ToString("F2");
        }

        private void OnEnableDevices(object isCheck, VR_DEVICES device)
        {
            bool enable = isCheck as bool? ?? false;
            logger.WriteLine(LoggerLevel.LOG, $"EnableDevices {device}: {enable}");
            visual3DViewModel.EnableDevices(device, enable);
            PortInfos[(int)device].CheckBoxIsCheck = enable;
        }

        /// <summary>
        /// Gets "Tracker" or "Base Station", the tab headers, and shows the rows of that kind.
        /// </summary>
        public void SetTabName(string tabName)
        {
            bool showTrackers = tabName == "Tracker";
            foreach (PortInfo row in PortInfos)
            {
                row.TrackerVis = (row.Devices < VR_DEVICES.BASE_STATION1) == showTrackers ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public void Close()
        {
            logger.WriteLine(LoggerLevel.LOG, "Close");
            if (mDirectShow)
            {
                ServiceManager.DoStopFBXImport();
                return;
            }
            streamTimer.Stop();
            ServiceManager.DoDataRecordStop();
            ServiceManager.DoStopFakePose();
            ServiceManager.DoRealTimeStreamStop();
            ServiceManager.DoDisconnectToMars();
        }
    }
}

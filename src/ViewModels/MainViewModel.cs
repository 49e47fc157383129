/*
 * Drives the main window in one of two modes chosen at construction. In direct show, a file is
 * played through ServiceManager on a worker thread, and each frame is pushed to the UI thread. In
 * live mode, the real-time stream is polled on a 60 Hz DispatcherTimer. Both modes end in
 * ShowFrame, which converts the frame text, updates the 3D view and fills the device rows. Live
 * mode also counts failed polls to detect a lost stream, keeps the last good frame to name
 * exports, and sends every warning through one reused RecExceptionDialog. Close must be called
 * when the window closes, to stop streaming and disconnect.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using PathRecorder.Common;
using PathRecorder.Common.BRARIBEX;
using PathRecorder.Model;
using PathRecorder.Properties;
using PathRecorder.Services;
using PathRecorder.Services.VisualizeConvert;
using PathRecorder.Services.VisualizeConvert.Interface;
using PathRecorder.View.Dialog;
using static PathRecorder.ViewModels.RecExceptionDialogViewModel;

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
        /// <summary>
        /// One flag per device slot, indexed like PortInfos. A slot is switched on the first time a
        /// frame names it and never again, so a later untick by the user sticks.
        /// </summary>
        private readonly bool[] mSeenDevices;
        /// <summary>
        /// Counts polls in a row that returned "Failed"; any good frame or a new connection resets
        /// it to zero.
        /// </summary>
        private int mFailCount;
        /// <summary>
        /// Set by Close, so a recording that completes after closing is not exported.
        /// </summary>
        private bool mIsClosing;
        /// <summary>
        /// The latest frame that converted. It is used only for the export file name and is null
        /// until one arrives.
        /// </summary>
        private TrackerData mLastFrame;
        /// <summary>
        /// The one open dialog, or null; it is cleared when its ShowDialog returns.
        /// </summary>
        private RecExceptionDialog recDialog;
        /// <summary>
        /// Holds the callback for whatever content the dialog shows last, because updating an open
        /// dialog replaces the previous callback.
        /// </summary>
        private Action<bool> mDialogClosed;

        public MainViewModel(bool directShow, string ipOrPath, string port)
        {
            logger = new LoggerAPI(TAG);
            logger.WriteLine(LoggerLevel.LOG, $"MainViewModel, directShow: {directShow}");
            mDirectShow = directShow;
            visual3DViewModel = Visual3DViewModel.GetInstance();
            converter = new VisualizeConverter(visual3DViewModel);

            // Slot i holds the row for (VR_DEVICES)i, so ShowFrame and OnEnableDevices index
            // PortInfos directly by device value.
            int deviceCount = BRARIBEXConstant.TRACKER_MAX + BRARIBEXConstant.BASESTATION_MAX;
            mSeenDevices = new bool[deviceCount];
            PortInfos = new ObservableCollection<PortInfo>();
            for (int i = 0; i < deviceCount; i++)
            {
                // Checkboxes stay hidden until the device first appears in a frame.
                PortInfos.Add(new PortInfo((VR_DEVICES)i) { CheckBoxVis = Visibility.Hidden, EnableDevices = OnEnableDevices });
            }
            SetTabName("Tracker");
            LiveVis = directShow ? Visibility.Collapsed : Visibility.Visible;
            ViewOnlyVis = directShow ? Visibility.Visible : Visibility.Collapsed;

            if (directShow)
            {
                FilePath = ipOrPath;
                // The import callback runs on the worker thread. Invoke blocks it until the frame
                // is drawn on the UI thread, so frames never queue up faster than the UI handles
                // them.
                Task.Run(() => ServiceManager.DoFBXImportStream(ipOrPath,
                    frame => Application.Current?.Dispatcher.Invoke(() => ShowFrame(frame))));
            }
            else
            {
                // ConnectInfo, streamTimer and the connection exist only in live mode; they stay
                // null in direct show, so SetIP and PollStream must not run there.
                ConnectInfo = new ConnectInfo() { IpAddress = ipOrPath, PortNumber = port };
                ServiceManager.DoRealTimeStreamStart();
                // 1000 / 60 gives about 16.7 ms, or roughly 60 polls a second. A DispatcherTimer
                // ticks on the UI thread, so PollStream never runs alongside other UI code.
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

        private bool mIsRecording;
        public bool IsRecording
        {
            get { return mIsRecording; }
            set
            {
                mIsRecording = value;
                OnPropertyChanged("IsRecording");
                // RecordText is computed from IsRecording, so its change is raised here too.
                OnPropertyChanged("RecordText");
            }
        }

        public string RecordText
        {
            get { return IsRecording ? "Stop recording" : "Record"; }
        }

        private string mSavedPath;
        public string SavedPath
        {
            get { return mSavedPath; }
            set
            {
                mSavedPath = value;
                OnPropertyChanged("SavedPath");
            }
        }

        public ICommand RecordCommand
        {
            // Each get builds a new command. A click while recording stops the recording;
            // otherwise it clears the last saved path and starts a recording that reports to
            // OnRecordComplete.
            get => new DelegateCommand(obj =>
            {
                logger.WriteLine(LoggerLevel.LOG, $"Record click, recording: {IsRecording}");
                if (IsRecording)
                {
                    StopRecording();
                    return;
                }
                SavedPath = "";
                // Set before the service starts, so the edit-address command, which is disabled
                // while recording, cannot run during the start.
                IsRecording = true;
                ServiceManager.DoDataRecordStart(OnRecordComplete);
            });
        }

        public ICommand EditIpCommand
        {
            // Disabled while recording, because SetIP tears down and rebuilds the stream and the
            // connection.
            get => new DelegateCommand(obj =>
            {
                EditIpDialog dialog = new EditIpDialog(ConnectInfo.IpAddress, ConnectInfo.PortNumber);
                dialog.SetIP = SetIP;
                dialog.ShowDialog();
            }, obj => !IsRecording);
        }

        public ICommand ExtractLogCommand
        {
            get => new DelegateCommand(obj =>
            {
                ExtractLogDialog dialog = new ExtractLogDialog();
                dialog.Show();
                // Show does not block, so the dialog is already visible when StartExtractLog
                // begins its work.
                dialog.StartExtractLog();
            });
        }

        public ICommand ClearPathCommand
        {
            get => new DelegateCommand(obj => visual3DViewModel.ClearPath());
        }

        private void StopRecording()
        {
            // Generated poses, which OnStreamLost may have started, are stopped first; the call is
            // made whether or not any are running.
            ServiceManager.DoStopFakePose();
            ServiceManager.DoDataRecordStop();
            IsRecording = false;
        }

        /// <summary>
        /// Runs when the recording's files are written: exports them to FBX, named with the last
        /// frame's timecode.
        /// </summary>
        private void OnRecordComplete()
        {
            // Once Close has run, nothing is exported, so closing the window during a recording
            // produces no FBX.
            if (mIsClosing)
            {
                return;
            }
            string exportPath = BRARIBEXConstant.FBX_PATH;
            // The user's folder is used only if it is set and still exists; otherwise the default
            // FBX_PATH is used, and it is created if missing.
            if (!string.IsNullOrEmpty(Settings.Default.UserExportPath) && Directory.Exists(Settings.Default.UserExportPath))
            {
                exportPath = Settings.Default.UserExportPath;
            }
            Directory.CreateDirectory(exportPath);
            // Each timecode part is padded to two digits: hh 1, mm 2, ss 3 and frame 4 give
            // "01-02-03-04". Before any frame has arrived, a default Timecode is used.
            Timecode tc = mLastFrame?.timing.tc ?? new Timecode();
            string savedPath = ServiceManager.DoFBXExport(exportPath, "", $"{tc.hh:00}-{tc.mm:00}-{tc.ss:00}-{tc.frame:00}");
            logger.WriteLine(LoggerLevel.LOG, "Exported: " + savedPath);
            // This callback may run off the UI thread, so SavedPath and the dialog are set through
            // BeginInvoke. An empty or null path counts as a failed export.
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                SavedPath = savedPath;
                if (string.IsNullOrEmpty(savedPath))
                {
                    ShowRecDialog("Export failed", "The recording could not be exported to FBX.", DialogType.EXPORT_FAILED, "OK", "", null);
                }
            }));
        }

        /// <summary>
        /// Connects to the new address; on failure connects back to the old one and returns false.
        /// </summary>
        private bool SetIP(string ip, string port)
        {
            // Polling pauses while the stream and connection are rebuilt, and it restarts at the
            // end whichever way the connect goes.
            streamTimer.Stop();
            ServiceManager.DoRealTimeStreamStop();
            ServiceManager.DoDisconnectToMars();
            bool isConnected = ServiceManager.DoConnectToMars(ip, port);
            if (isConnected)
            {
                // Only an address that connects is saved to the settings and shown.
                Settings.Default.UserIP = ip;
                Settings.Default.UserPort = port;
                Settings.Default.Save();
                ConnectInfo.IpAddress = ip;
                ConnectInfo.PortNumber = port;
            }
            else
            {
                // Falls back to the previous address. If that connection also fails, the polls
                // that follow count as failures and raise the connection-lost dialog.
                ServiceManager.DoConnectToMars(ConnectInfo.IpAddress, ConnectInfo.PortNumber);
            }
            // Starts a fresh count, so failures from before the switch do not add to new ones.
            mFailCount = 0;
            ServiceManager.DoRealTimeStreamStart();
            streamTimer.Start();
            return isConnected;
        }

        /// <summary>
        /// DIALOG_DEBOUNCE polls in a row that fail mean the stream is lost; frames that come
        /// again close the connection-lost dialog.
        /// </summary>
        private void PollStream()
        {
            string frame = ServiceManager.DoGetRealTimeStream();
            // The service returns the text "Failed" when it has no frame to give.
            if (frame == "Failed")
            {
                mFailCount++;
                // The check uses ==, so the loss is reported once, when the count reaches
                // DIALOG_DEBOUNCE, and not again on the failures after it. With polls about 16.7
                // ms apart, that takes DIALOG_DEBOUNCE times 16.7 ms.
                if (mFailCount == BRARIBEXConstant.DIALOG_DEBOUNCE)
                {
                    OnStreamLost();
                }
                return;
            }
            TrackerData data = ShowFrame(frame);
            // A text that converts to nothing neither resets the fail count nor adds to it.
            if (data == null)
            {
                return;
            }
            mFailCount = 0;
            mLastFrame = data;
            // Only the plain connection-lost dialog closes here. The recording variant is closed
            // by the generated-pose callback from OnStreamLost, and an export-failed dialog stays
            // open.
            if (recDialog != null && recDialog.GetDialogType() == DialogType.STREAM_LOST)
            {
                recDialog.Close();
            }
        }

        /// <summary>
        /// While recording, generated poses keep the recording going until live data returns,
        /// which closes the dialog; confirming stops the recording.
        /// </summary>
        private void OnStreamLost()
        {
            logger.WriteLine(LoggerLevel.ERROR, $"Stream lost, recording: {IsRecording}");
            if (!IsRecording)
            {
                // Not recording, so there is nothing to keep going; the dialog only informs and
                // takes no callback.
                ShowRecDialog("Connection lost", "The connection to Mars was lost. This closes when data comes again.",
                    DialogType.STREAM_LOST, "OK", "", null);
                return;
            }
            // The service's callback closes whatever dialog is open at that moment. It goes
            // through the UI dispatcher because it may be invoked off the UI thread.
            ServiceManager.DoCreateFakePose(() => Application.Current?.Dispatcher.BeginInvoke(new Action(() => recDialog?.Close())));
            ShowRecDialog("Stream lost while recording",
                "The Mars stream was lost. Generated poses keep the recording going until live data returns. Stop the recording?",
                DialogType.STREAM_LOST_RECORDING, "Stop recording", "Keep waiting", isConfirm =>
                {
                    // "Keep waiting" gives false, which leaves the recording and the generated
                    // poses running.
                    if (isConfirm)
                    {
                        StopRecording();
                    }
                });
        }

        /// <summary>
        /// One dialog at a time: an open one is changed in place. The dialog is shown from its own
        /// dispatcher operation, so the stream is still polled while it is open.
        /// </summary>
        private void ShowRecDialog(string title, string content, DialogType type, string btnConfirm, string btnCancel, Action<bool> closed)
        {
            // Stored before the reuse check, so an updated dialog reports to the newest callback,
            // and the earlier caller's callback is dropped.
            mDialogClosed = closed;
            if (recDialog != null)
            {
                recDialog.UpdateDialog(title, content, type, btnConfirm, btnCancel);
                return;
            }
            // Assigned at once, before the queued show runs, so any call in between updates this
            // same dialog.
            recDialog = new RecExceptionDialog(title, content, type, btnConfirm, btnCancel);
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // A dialog closed by recDialog.Close() from PollStream or the pose callback
                // returns something other than true, so it counts as not confirmed. recDialog is
                // then cleared so the next warning creates a new dialog.
                bool isConfirm = recDialog.ShowDialog() == true;
                recDialog = null;
                mDialogClosed?.Invoke(isConfirm);
            }));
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
            // Total time is requested only in direct show, and only until it is known. A result of
            // zero or less leaves it empty, so the next frame asks again. For example, 3725.5 s
            // shows as 01:02:05.50, and hh holds only the hours part.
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
                // PortId indexes the rows directly; ids outside the table are skipped.
                int slot = (int)pose.PortId;
                if (slot < 0 || slot >= PortInfos.Count)
                {
                    continue;
                }
                PortInfo row = PortInfos[slot];
                // A device is enabled once, on its first frame; after that its checkbox is left as
                // the user sets it.
                if (!mSeenDevices[slot])
                {
                    mSeenDevices[slot] = true;
                    row.CheckBoxVis = Visibility.Visible;
                    OnEnableDevices(true, row.Devices);
                }
                // Positions are shown to three decimals in the current culture's number format.
                row.Tx = pose.Tx.ToString("F3");
                row.Ty = pose.Ty.ToString("F3");
                row.Tz = pose.Tz.ToString("F3");
                // Euler angles of the quaternion, X then Y then Z, in degrees.
                double x = pose.Rx, y = pose.Ry, z = pose.Rz, w = pose.Rw;
                // For example, w = cos 45°, x = sin 45°, y = z = 0 is a 90° turn about X. It gives
                // atan2(2·0.5, 1 − 2·0.5) = atan2(1, 0) = 90.00.
                row.Rx = ToDegrees(Math.Atan2(2 * (w * x + y * z), 1 - 2 * (x * x + y * y)));
                // The sine is clamped to [−1, 1], so rounding just past ±1 gives ±90° instead of
                // NaN from Asin.
                row.Ry = ToDegrees(Math.Asin(Math.Clamp(2 * (w * y - z * x), -1, 1)));
                row.Rz = ToDegrees(Math.Atan2(2 * (w * z + x * y), 1 - 2 * (y * y + z * z)));
            }
            return data;
        }

        private static string ToDegrees(double radians)
        {
            // For example, π/2 gives "90.00".
            return (radians * 180 / Math.PI).ToString("F2");
        }

        private void OnEnableDevices(object isCheck, VR_DEVICES device)
        {
            // isCheck is an object; anything that is not a boxed bool, null included, counts as
            // off.
            bool enable = isCheck as bool? ?? false;
            logger.WriteLine(LoggerLevel.LOG, $"EnableDevices {device}: {enable}");
            visual3DViewModel.EnableDevices(device, enable);
            // Keeps the row's checkbox in step when the call comes from ShowFrame rather than from
            // the checkbox itself.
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
                // Devices below BASE_STATION1 are trackers. A row is shown when its kind matches
                // the tab and collapsed otherwise, so any name other than "Tracker" shows the base
                // stations.
                row.TrackerVis = (row.Devices < VR_DEVICES.BASE_STATION1) == showTrackers ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public void Close()
        {
            logger.WriteLine(LoggerLevel.LOG, "Close");
            // Direct show has no timer and no connection, so only the import is stopped.
            if (mDirectShow)
            {
                ServiceManager.DoStopFBXImport();
                return;
            }
            // Set before the recording stops, so OnRecordComplete skips the export if it fires
            // afterwards.
            mIsClosing = true;
            streamTimer.Stop();
            if (IsRecording)
            {
                StopRecording();
            }
            ServiceManager.DoRealTimeStreamStop();
            ServiceManager.DoDisconnectToMars();
        }
    }
}

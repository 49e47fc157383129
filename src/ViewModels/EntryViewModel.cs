/*
 * Drives the start window, where the user either connects to a server by IP and port or opens an
 * .fbx file to view. Both paths save their choice to Settings, open a MainView and close the start
 * window. The IP and port properties enable the Connect button and clear error styling as the text
 * changes. The connect command validates and connects before anything is saved. Construction also
 * starts an update check. It fetches a version file and compares it with the running assembly's
 * version. When the fetched version is newer, it shows an UpdateDialog whose StartUpdate callback
 * downloads the installer and runs an elevated install script.
 */
using Microsoft.Win32;
using PathRecorder.Common;
using PathRecorder.Common.BRARIBEX;
using PathRecorder.Properties;
using PathRecorder.Services;
using PathRecorder.View;
using PathRecorder.View.Dialog;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace PathRecorder.ViewModels
{
    class EntryViewModel : ViewModelBase
    {
        private readonly LoggerAPI logger;
        const string TAG = "EntryViewModel";
        /// <summary>
        /// Null until CheckVersion finds a newer version; Close tolerates it being null.
        /// </summary>
        UpdateDialog updateDialog;
        /// <summary>
        /// Text of the downloaded version file; it stays null when the download fails, which makes
        /// VersionCompare return false.
        /// </summary>
        string updateVersion;
        /// <summary>
        /// Set through SetWindowMax and passed as the first argument to every MainView this window
        /// opens.
        /// </summary>
        private bool isWindowsMax;

        public EntryViewModel()
        {
            logger = new LoggerAPI(TAG);
            // IpAddress is assigned only from a non-empty saved value, so with nothing saved its
            // setter never runs and the field stays null.
            if (!String.IsNullOrEmpty(Settings.Default.UserIP))
            {
                IpAddress = Settings.Default.UserIP;
            }
            if (!String.IsNullOrEmpty(Settings.Default.UserPort))
            {
                PortNumber = Settings.Default.UserPort;
            }
            else
            {
                PortNumber = "5500";
            }
            BtnConnectEn = !String.IsNullOrEmpty(IpAddress) && !string.IsNullOrEmpty(PortNumber);

            IPErrorVis = Visibility.Hidden;
            PortErrorVis = Visibility.Hidden;

            // CheckVersion is async void. The network check and version-file setup run on this
            // thread up to its first await, then the constructor returns while the download
            // continues.
            CheckVersion();
        }

        private string mIpAddress;
        public string IpAddress
        {
            get
            {
                return mIpAddress;
            }

            set
            {
                mIpAddress = value;
                OnPropertyChanged("IpAddress");
                // Connect is enabled only when both fields hold text; validity is checked on
                // click. Non-empty text also hides the IP error and resets the border, undoing the
                // styling of a failed connect.
                if (!String.IsNullOrEmpty(mIpAddress))
                {
                    if (String.IsNullOrEmpty(PortNumber))
                    {
                        BtnConnectEn = false;
                    }
                    else
                    {
                        BtnConnectEn = true;
                    }
                    IPErrorVis = Visibility.Hidden;
                    IPBorderBrush = (SolidColorBrush)System.Windows.Application.Current.Resources["Transparent_Brush"];
                }
                else
                {
                    BtnConnectEn = false;
                }
            }
        }

        private string mPortNumber;
        public string PortNumber
        {
            get
            {
                return mPortNumber;
            }

            set
            {
                mPortNumber = value;
                OnPropertyChanged("PortNumber");
                // Same rule as the IpAddress setter, with the port and IP roles swapped.
                if (!String.IsNullOrEmpty(mPortNumber))
                {
                    if (String.IsNullOrEmpty(IpAddress))
                    {
                        BtnConnectEn = false;
                    }
                    else
                    {
                        BtnConnectEn = true;
                    }
                    PortErrorVis = Visibility.Hidden;
                    PortBorderBrush = (SolidColorBrush)System.Windows.Application.Current.Resources["Transparent_Brush"];
                }
                else
                {
                    BtnConnectEn = false;
                }
            }
        }

        private bool mConnectEn;
        public bool BtnConnectEn
        {
            get
            {
                return mConnectEn;
            }

            set
            {
                mConnectEn = value;
                OnPropertyChanged("BtnConnectEn");
            }
        }

        private Visibility mIPErrorVis;
        public Visibility IPErrorVis
        {
            get
            {
                return mIPErrorVis;
            }

            set
            {
                mIPErrorVis = value;
                OnPropertyChanged("IPErrorVis");
            }
        }

        private Visibility mPortErrorVis;
        public Visibility PortErrorVis
        {
            get
            {
                return mPortErrorVis;
            }

            set
            {
                mPortErrorVis = value;
                OnPropertyChanged("PortErrorVis");
            }
        }

        private SolidColorBrush mIPBorderBrush;
        public SolidColorBrush IPBorderBrush
        {
            get
            {
                return mIPBorderBrush;
            }

            set
            {
                mIPBorderBrush = value;
                OnPropertyChanged("IPBorderBrush");
            }
        }

        private SolidColorBrush mPortBorderBrush;
        public SolidColorBrush PortBorderBrush
        {
            get
            {
                return mPortBorderBrush;
            }

            set
            {
                mPortBorderBrush = value;
                OnPropertyChanged("PortBorderBrush");
            }
        }

        /// <summary>
        /// Raised before validation and lowered at the end of every path, including after the
        /// window has been closed. A connect started while it is raised does not run.
        /// </summary>
        private bool BtnConnectLock;
        public ICommand BtnConnect
        {
            get
            {
                return new DelegateCommand(obj =>
                {
                    logger.WriteLine(LoggerLevel.LOG, $"Btn BtnConnect click: {BtnConnectLock}");
                    // A click arriving while the flag is set is only logged.
                    if (BtnConnectLock == true)
                    {
                        return;
                    }

                    BtnConnectLock = true;

                    // The IP is checked before the port, so at most one validation error shows per
                    // click.
                    if (!BRARIBEXCommonFunc.IsValidIP(IpAddress))
                    {
                        logger.WriteLine(LoggerLevel.ERROR, $"Not a valid Ip: {BRARIBEXCommonFunc.IsValidIP(IpAddress)}");
                        IPErrorVis = Visibility.Visible;
                        IPBorderBrush = (SolidColorBrush)System.Windows.Application.Current.Resources["Red_50_Brush"];
                    }
                    else if (!BRARIBEXCommonFunc.IsValidPort(PortNumber))
                    {
                        logger.WriteLine(LoggerLevel.ERROR, $"Not a valid Port: {BRARIBEXCommonFunc.IsValidPort(PortNumber)}");
                        PortErrorVis = Visibility.Visible;
                        PortBorderBrush = (SolidColorBrush)System.Windows.Application.Current.Resources["Red_50_Brush"];
                    }
                    else
                    {
                        // Settings are written only after DoConnectToMars reports success, so a
                        // failed attempt leaves the last saved address in place.
                        bool ServiceRet = ServiceManager.DoConnectToMars(IpAddress, PortNumber);

                        if (!ServiceRet)
                        {
                            // A failed connection is not tied to one field, so both are marked.
                            IPErrorVis = Visibility.Visible;
                            PortErrorVis = Visibility.Visible;
                            IPBorderBrush = (SolidColorBrush)System.Windows.Application.Current.Resources["Red_50_Brush"];
                            PortBorderBrush = (SolidColorBrush)System.Windows.Application.Current.Resources["Red_50_Brush"];
                            logger.WriteLine(LoggerLevel.ERROR, $"Failed to establish a connection to Mars");
                        }
                        else
                        {
                            Settings.Default.UserIP = IpAddress;
                            Settings.Default.UserPort = PortNumber;
                            Settings.Default.Save();

                            // The new window is shown before the start window closes. This path
                            // passes false and the IP and port, where ViewOnlyEvent passes true
                            // and a file path.
                            new MainView(isWindowsMax, false, IpAddress, PortNumber).Show();
                            Application.Current.MainWindow.Close();
                        }

                    }

                    BtnConnectLock = false;
                });
            }
        }

        public ICommand EnterCommand
        {
            get
            {
                return new DelegateCommand(obj =>
                {
                    logger.WriteLine(LoggerLevel.LOG, $"EnterCommand click, BtnConnectEn: {BtnConnectEn}");
                    // Enter does nothing while Connect is disabled, that is, while either field is
                    // empty.
                    if (BtnConnectEn)
                    {
                        BtnConnect.Execute(null);
                    }
                });
            }
        }

        public ICommand ViewOnlyEvent
        {
            get
            {
                return new DelegateCommand(obj =>
                {
                    logger.WriteLine(LoggerLevel.LOG, "ViewOnlyEvent click");

                    // The file dialog opens in the last folder a file was picked from if that
                    // folder still exists, and otherwise in FBX_PATH.
                    String fbxDir = BRARIBEXConstant.FBX_PATH;
                    if (!String.IsNullOrEmpty(Settings.Default.UserExportPath) && Directory.Exists(Settings.Default.UserExportPath))
                    {
                        fbxDir = Settings.Default.UserExportPath;
                    }

                    System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog();
                    ofd.Filter = "fbx files (*.fbx)|*.fbx|All files (*.*)|*.*";
                    ofd.InitialDirectory = fbxDir;

                    // Cancelling, or picking a name that is not an existing file, leaves the start
                    // window open and the settings unchanged.
                    if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK && System.IO.File.Exists(ofd.FileName))
                    {
                        // Only the folder is kept, for the next open. The file path goes to
                        // MainView in the slot the connect path uses for the IP, with an empty
                        // port.
                        Settings.Default.UserExportPath = Path.GetDirectoryName(ofd.FileName);
                        Settings.Default.Save();

                        new MainView(isWindowsMax, true, ofd.FileName, "").Show();
                        Application.Current.MainWindow.Close();
                    }
                });
            }
        }

        /// <summary>
        /// The update dialog is a window of its own, so it goes with the entry window.
        /// </summary>
        public void Close()
        {
            updateDialog?.Close();
        }

        private async void CheckVersion()
        {
            // Without a network the check ends here, no dialog is shown and updateVersion stays
            // null.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                return;
            }

            if (!Directory.Exists(Path.GetDirectoryName(BRARIBEXConstant.UPDATE_VERSION_FILEPATH)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(BRARIBEXConstant.UPDATE_VERSION_FILEPATH));
            }

            // current version need to be initialized for the first time using app
            if (!File.Exists(BRARIBEXConstant.UPDATE_VERSION_FILEPATH))
            {
                // If the download below fails, the file keeps this seeded version of the running
                // assembly.
                using (StreamWriter sw = new StreamWriter(BRARIBEXConstant.UPDATE_VERSION_FILEPATH))
                {
                    sw.WriteLine(Assembly.GetExecutingAssembly().GetName().Version.ToString());
                }
            }
            string currentVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            // The result lands in updateVersion. Failures are logged inside GetLatestVersionAsync
            // and leave updateVersion as it was.
            await GetLatestVersionAsync();

            // The size is shown with two decimals, so for example 12.3456 becomes "12.35"; 0 means
            // the size could not be read.
            float fileSize = GetFileSize();

            // The dialog appears only for a strictly newer version. StartUpdate is wired in before
            // Show so the dialog can start the download.
            if (VersionCompare(updateVersion, currentVersion))
            {
                updateDialog = new UpdateDialog(updateVersion, fileSize.ToString("F2"));
                updateDialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                updateDialog.Topmost = true;
                updateDialog.StartUpdate = StartUpdate;
                updateDialog.Show();
            }
        }

        /// <summary>
        /// Opens the installer URL only to read its Content-Length header, then divides bytes by
        /// 1024², so 5242880 bytes gives 5.0. A missing header converts to 0, and any exception
        /// also yields 0.
        /// </summary>
        private float GetFileSize()
        {
            try
            {
                float fileSize = 0;
                using (WebClient wc = new WebClient())
                {
                    using (wc.OpenRead(BRARIBEXConstant.UPDATE_MSI_URL))
                    {
                        fileSize = Convert.ToInt64(wc.ResponseHeaders["Content-Length"]) / (float)(Math.Pow(1024, 2));
                    }
                }
                return fileSize;
            }
            catch (Exception e)
            {
                logger.WriteLine(LoggerLevel.ERROR, $"Get file size failed: {e}");
                return 0;
            }
        }

        /// <summary>
        /// Wraps the event-based WebClient download in a TaskCompletionSource so it can be awaited.
        /// An error or cancellation faults the task and lands in the catch below, and only a
        /// completed download reads the file into updateVersion. The download writes over the same
        /// file CheckVersion seeded.
        /// </summary>
        private async Task GetLatestVersionAsync()
        {
            try
            {
                using (WebClient webClient = new WebClient())
                {
                    var taskCompletionSource = new TaskCompletionSource<bool>();
                    webClient.DownloadFileCompleted += (sender, e) =>
                    {
                        if (e.Error != null)
                        {
                            taskCompletionSource.TrySetException(e.Error);
                        }
                        else if (e.Cancelled)
                        {
                            taskCompletionSource.TrySetCanceled();
                        }
                        else
                        {
                            updateVersion = File.ReadAllText(BRARIBEXConstant.UPDATE_VERSION_FILEPATH);
                            taskCompletionSource.TrySetResult(true);
                        }
                    };
                    webClient.DownloadFileAsync(new Uri(BRARIBEXConstant.UPDATE_VERSION_URL), BRARIBEXConstant.UPDATE_VERSION_FILEPATH);
                    await taskCompletionSource.Task;
                    logger.WriteLine(LoggerLevel.LOG, $"GetLatestVersion: {updateVersion}");
                }
            }
            catch (Exception e)
            {
                logger.WriteLine(LoggerLevel.ERROR, $"Get version Failed: {e}");
            }
        }

        /// <summary>
        /// Returns true only when target_version is strictly greater. A null or unparsable target
        /// throws inside Version.Parse and is caught, giving false.
        /// </summary>
        public bool VersionCompare(string target_version, string current_version)
        {
            try
            {
                logger.WriteLine(LoggerLevel.LOG, $"Version compare, cur: {current_version}, tar: {target_version}");
                // System.Version only supports up to four parts
                if (current_version.Split(".").Length != 4)
                {
                    current_version += ".0";
                }

                Version cur_version = Version.Parse(current_version);
                Version tar_version = Version.Parse(target_version);
                return tar_version > cur_version;
            }
            catch (Exception e)
            {
                logger.WriteLine(LoggerLevel.ERROR, $"VersionCompare: {e}");
            }
            return false;
        }

        /// <summary>
        /// Starts path with two quoted arguments, the directory and the file name of args; for
        /// example, args C:\Tools\app.exe gives "C:\Tools" "app.exe". The working directory is the
        /// script's own folder. Returns true once the process has started, without waiting for it
        /// to end, and false on any exception from setup or Start.
        /// </summary>
        protected bool ExecuteProgram(string path, string args)
        {
            try
            {
                using (Process proc = new Process())
                {
                    proc.StartInfo.FileName = path;
                    proc.StartInfo.Arguments = $"\"{Path.GetDirectoryName(args)}\" \"{Path.GetFileName(args)}\"";
                    proc.StartInfo.WorkingDirectory = Path.GetDirectoryName(path);
                    // Shell execute, so the RunAs verb raises the script's rights; nothing is redirected.
                    proc.StartInfo.UseShellExecute = true;
                    proc.StartInfo.CreateNoWindow = true;
                    proc.StartInfo.RedirectStandardInput = false;
                    proc.StartInfo.RedirectStandardOutput = false;
                    proc.StartInfo.Verb = "RunAs";
                    logger.WriteLine(LoggerLevel.LOG, $"Executing {path} {proc.StartInfo.Arguments}");
                    proc.Start();
                    return true;
                }
            }
            catch (Exception e)
            {
                logger.WriteLine(LoggerLevel.ERROR, $"Execute install failed: {e}");
                return false;
            }
        }

        /// <summary>
        /// Called by the update dialog. Old .tmp and .msi files are removed first so the rename at
        /// the end cannot collide. The download goes to .tmp and is renamed to .msi only on
        /// success, so only a completed download ever becomes the .msi.
        /// </summary>
        private async void StartUpdate()
        {
            logger.WriteLine(LoggerLevel.LOG, $"StartUpdate");
            updateDialog?.SendAction(UpdateDialogViewModel.NextAction.UPDATING);

            try
            {
                if (File.Exists($"{BRARIBEXConstant.UPDATE_MSI_PATH}.tmp"))
                {
                    File.Delete($"{BRARIBEXConstant.UPDATE_MSI_PATH}.tmp");
                }
                if (File.Exists($"{BRARIBEXConstant.UPDATE_MSI_PATH}.msi"))
                {
                    File.Delete($"{BRARIBEXConstant.UPDATE_MSI_PATH}.msi");
                }
                using (var webClient = new WebClient())
                {
                    var task = new TaskCompletionSource<bool>();
                    // The progress handler does nothing, so the dialog gets no progress updates
                    // from here.
                    webClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(DownloadProgressChanged);
                    webClient.DownloadFileCompleted += (sender, e) => {
                        if (e.Error != null)
                        {
                            task.TrySetException(e.Error);
                        }
                        else if (e.Cancelled)
                        {
                            task.TrySetCanceled();
                        }
                        else
                        {
                            File.Move($"{BRARIBEXConstant.UPDATE_MSI_PATH}.tmp", $"{BRARIBEXConstant.UPDATE_MSI_PATH}.msi");
                            task.TrySetResult(true);
                        }
                    };

                    webClient.DownloadFileAsync(new Uri(BRARIBEXConstant.UPDATE_MSI_URL), $"{BRARIBEXConstant.UPDATE_MSI_PATH}.tmp");
                    await task.Task;
                    logger.WriteLine(LoggerLevel.LOG, $"Download complete");
                }
            }
            catch (Exception e)
            {
                // Any download failure reports FAILED to the dialog and returns before the
                // installer runs.
                logger.WriteLine(LoggerLevel.ERROR, $"Download failed: {e}");
                updateDialog?.SendAction(UpdateDialogViewModel.NextAction.FAILED);
                return;
            }

            logger.WriteLine(LoggerLevel.LOG, $"Batch Path: {BRARIBEXConstant.UPDATE_INSTALL_BATCH_PATH}");
            // The dialog stops being topmost while the script runs and goes back to topmost only
            // if the launch fails.
            updateDialog.Topmost = false;
            updateDialog?.SendAction(UpdateDialogViewModel.NextAction.INSTALLING);
            // ExecuteProgram passes FIREWALL_PROG_EXE_PATH to the install script split into its
            // folder and file name.
            var installRet = ExecuteProgram(BRARIBEXConstant.UPDATE_INSTALL_BATCH_PATH, BRARIBEXConstant.FIREWALL_PROG_EXE_PATH);
            if (installRet)
            {
                logger.WriteLine(LoggerLevel.LOG, $"Install the new PathRecorder, close current");
                // The logger is shut down and the thread paused for a second before Close, which
                // closes only the update dialog.
                logger.Exit();
                Thread.Sleep(1000);
                Close();
            }
            else
            {
                updateDialog.Topmost = true;
                updateDialog?.SendAction(UpdateDialogViewModel.NextAction.FAILED);
            }
        }

        private void DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            return;
        }

        /// <summary>
        /// Read only when a MainView is opened, so a later change affects only windows opened after
        /// it.
        /// </summary>
        public void SetWindowMax(bool isMax)
        {
            isWindowsMax = isMax;
        }
    }
}

/*
 * Backs a dialog for editing an IP address and port. The two text properties keep the Save
 * button's enabled state and the error styling in step as the user types. The Save command checks
 * both values before handing them to the owner. The owner must assign SetIPFromVM and Close before
 * a save or cancel can run. SetIPFromVM reports whether the new pair was accepted, and only a true
 * result closes the dialog; the Enter key goes through the same Save path.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using PathRecorder.Common;
using PathRecorder.Common.BRARIBEX;


namespace PathRecorder.ViewModels
{
    class EditIpDialogViewModel : ViewModelBase
    {
        private readonly LoggerAPI logger;
        const string TAG = "EditIpDialogViewModel";

        /// <summary>
        /// Supplied by the owner and called with the IP and port text exactly as typed, returning
        /// whether the pair was taken. A false result marks both fields as errors and keeps the
        /// dialog open.
        /// </summary>
        public Func<string, string, bool> SetIPFromVM;
        /// <summary>
        /// Supplied by the owner and called by Cancel, and by Save after SetIPFromVM returns true.
        /// </summary>
        public Action Close;

        private Visibility mIPErrorVis;
        private Visibility mPortErrorVis;
        private SolidColorBrush mIPBorderBrush;
        private SolidColorBrush mPortBorderBrush;
        private string mIpAddress;
        private string mPortNumber;
        private bool mBtnSaveEn;


        public EditIpDialogViewModel(String ip, String port)
        {
            logger = new LoggerAPI(TAG);

            IpAddress = ip;
            // A null or empty port falls back to 5500, so the port field is never empty when the
            // dialog opens.
            if (string.IsNullOrEmpty(port))
            {
                PortNumber = "5500";
            }
            else
            {
                PortNumber = port;
            }

            // The error labels start hidden; the border brushes get their first value only when a
            // setter receives non-empty text.
            IPErrorVis = Visibility.Hidden;
            PortErrorVis = Visibility.Hidden;

            return;
        }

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
                // Save is enabled only when both IP and port hold text; the format is checked
                // later, in SaveClick. Typing into the field clears any error left by a failed
                // save, while clearing the field leaves the error styling as it was.
                if (!String.IsNullOrEmpty(mIpAddress))
                {
                    if (String.IsNullOrEmpty(PortNumber))
                    {
                        BtnSaveEn = false;
                    }
                    else
                    {
                        BtnSaveEn = true;
                    }
                    IPErrorVis = Visibility.Hidden;
                    IPBorderBrush = (SolidColorBrush)System.Windows.Application.Current.Resources["Transparent_Brush"];
                }
                else
                {
                    BtnSaveEn = false;
                }
            }
        }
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
                // Same rule as the IpAddress setter, with the roles of port and IP swapped.
                if (!String.IsNullOrEmpty(mPortNumber))
                {
                    if (String.IsNullOrEmpty(IpAddress))
                    {
                        BtnSaveEn = false;
                    }
                    else
                    {
                        BtnSaveEn = true;
                    }

                    PortErrorVis = Visibility.Hidden;
                    PortBorderBrush = (SolidColorBrush)System.Windows.Application.Current.Resources["Transparent_Brush"];
                }
                else
                {
                    BtnSaveEn = false;
                }
            }
        }
        public bool BtnSaveEn
        {
            get
            {
                return mBtnSaveEn;
            }

            set
            {
                mBtnSaveEn = value;
                OnPropertyChanged("BtnSaveEn");
            }
        }

        /// <summary>
        /// Each get builds a new command. The IP is checked before the port, so when both are bad
        /// only the IP error shows until the IP passes.
        /// </summary>
        public ICommand SaveClick
        {
            get
            {
                return new DelegateCommand(obj =>
                {
                    logger.WriteLine(LoggerLevel.LOG, "Setting new IP/port: " + BRARIBEXCommonFunc.ReplaceIP(IpAddress) + ":" + PortNumber);

                    if (!BRARIBEXCommonFunc.IsValidIP(IpAddress))
                    {
                        logger.WriteLine(LoggerLevel.ERROR, $"Not a valid value: Ip: {BRARIBEXCommonFunc.IsValidIP(IpAddress)}");
                        IPErrorVis = Visibility.Visible;
                        IPBorderBrush = (SolidColorBrush)System.Windows.Application.Current.Resources["Red_50_Brush"];
                    }
                    else if (!BRARIBEXCommonFunc.IsValidPort(PortNumber))
                    {
                        logger.WriteLine(LoggerLevel.ERROR, $"Not a valid value:  Port: {BRARIBEXCommonFunc.IsValidPort(PortNumber)}");
                        PortErrorVis = Visibility.Visible;
                        PortBorderBrush = (SolidColorBrush)System.Windows.Application.Current.Resources["Red_50_Brush"];
                    }
                    else
                    {
                        // Reached only when both values pass validation, and SetIPFromVM must
                        // already be assigned by this point.
                        bool setRet = SetIPFromVM(IpAddress, PortNumber);

                        if (setRet)
                        {
                            Close();
                        }
                        else
                        {
                            // The owner's refusal does not say which part was wrong, so both
                            // fields are marked.
                            IPErrorVis = Visibility.Visible;
                            PortErrorVis = Visibility.Visible;
                            IPBorderBrush = (SolidColorBrush)System.Windows.Application.Current.Resources["Red_50_Brush"];
                            PortBorderBrush = (SolidColorBrush)System.Windows.Application.Current.Resources["Red_50_Brush"];
                        }
                    }
                });
            }
        }
        public ICommand CancelClick
        {
            get
            {
                return new DelegateCommand(obj =>
                {
                    Close();
                });
            }
        }

        /// <summary>
        /// Does not look at BtnSaveEn, so pressing Enter runs SaveClick even while the Save button
        /// is disabled; the validation there is the only check this gets.
        /// </summary>
        public ICommand EnterCommand
        {
            get
            {
                return new DelegateCommand(obj =>
                {
                    logger.WriteLine(LoggerLevel.LOG, "EnterCommand click");
                    SaveClick.Execute(null);
                });
            }
        }
    }
}

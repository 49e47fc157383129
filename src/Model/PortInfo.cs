/*
 * Holds the display state for one device entry: the visibility and check state of its controls
 * plus six values kept as text, with each setter raising a change notification. Its command passes
 * the command parameter and the fixed device to the EnableDevices callback, which the owner must
 * assign before the command runs.
 */
using PathRecorder.Common;
using System;
using System.Windows;
using System.Windows.Input;
using PathRecorder.Services.VisualizeConvert.Interface;

namespace PathRecorder.Model
{
    class PortInfo : ViewModelBase
    {
        /// <summary>
        /// Set by the owner; EnableTracker calls it without a null check, so it has to be assigned
        /// before the command can execute.
        /// </summary>
        public Action<object, VR_DEVICES> EnableDevices;
        public VR_DEVICES Devices { get; }

        /// <summary>
        /// The device is fixed at construction and has no setter.
        /// </summary>
        public PortInfo(VR_DEVICES device)
        {
            Devices = device;
        }

        public ICommand EnableTracker
        {
            // Each read builds a new DelegateCommand, so every binding that reads the property
            // gets its own instance.
            get => new DelegateCommand(obj => {
                EnableDevices.Invoke(obj, Devices);
            });
        }

        private Visibility mCheckBoxVis;
        public Visibility CheckBoxVis
        {
            get { return mCheckBoxVis; }
            set
            {
                mCheckBoxVis = value;
                OnPropertyChanged("CheckBoxVis");
            }
        }

        private bool mCheckBoxIsCheck;
        public bool CheckBoxIsCheck
        {
            get { return mCheckBoxIsCheck; }
            set
            {
                mCheckBoxIsCheck = value;
                OnPropertyChanged("CheckBoxIsCheck");
            }
        }

        private Visibility mTrackerVis;
        public Visibility TrackerVis
        {
            get { return mTrackerVis; }
            set
            {
                mTrackerVis = value;
                OnPropertyChanged("TrackerVis");
            }
        }

        /// <summary>
        /// The six values below are stored as the given text, with no parsing or formatting here,
        /// and their setters notify even when the value is unchanged.
        /// </summary>
        private string mTx;
        public string Tx
        {
            get { return mTx; }
            set
            {
                mTx = value;
                OnPropertyChanged("Tx");
            }
        }

        private string mTy;
        public string Ty
        {
            get { return mTy; }
            set
            {
                mTy = value;
                OnPropertyChanged("Ty");
            }
        }

        private string mTz;
        public string Tz
        {
            get { return mTz; }
            set
            {
                mTz = value;
                OnPropertyChanged("Tz");
            }
        }

        private string mRx;
        public string Rx
        {
            get { return mRx; }
            set
            {
                mRx = value;
                OnPropertyChanged("Rx");
            }
        }

        private string mRy;
        public string Ry
        {
            get { return mRy; }
            set
            {
                mRy = value;
                OnPropertyChanged("Ry");
            }
        }

        private string mRz;
        public string Rz
        {
            get { return mRz; }
            set
            {
                mRz = value;
                OnPropertyChanged("Rz");
            }
        }
    }
}

/*
 * Holds the address and port a connection is made to, as bindable strings whose setters raise a
 * change notification on every assignment, even when the value is unchanged.
 */
using PathRecorder.Common;

namespace PathRecorder.Model
{
    public class ConnectInfo : ViewModelBase
    {
        private string mIpAddress;
        public string IpAddress
        {
            get { return mIpAddress; }
            set
            {
                mIpAddress = value;
                OnPropertyChanged("IpAddress");
            }
        }

        /// <summary>
        /// Kept as text; nothing here checks that it is numeric.
        /// </summary>
        private string mPortNumber;
        public string PortNumber
        {
            get { return mPortNumber; }
            set
            {
                mPortNumber = value;
                OnPropertyChanged("PortNumber");
            }
        }
    }
}

using PathRecorder.Common;
using PathRecorder.Common.BRARIBEX;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PathRecorder.Services.DataRecord
{
    /// <summary>
    /// eventFinished is set by the handler to signal that the init event was processed.
    /// </summary>
    public class UDPListenerInitArgs : EventArgs
    {
        public bool eventFinished;
        public bool isFoundUDPClient;
    }

    public class UDPListenerDataArgs : EventArgs
    {
        public byte[] data;
        /// <summary>
        /// Time the packet was received, written with each message in the binary file.
        /// </summary>
        public DateTime receTime;
    }

    public class UDPListenerErrorArgs : EventArgs
    {
        public Exception exception;
    }

    /// <summary>
    /// Asks Mars for its stream from its own socket with the start byte, resent every RETRY_DELAY
    /// ms until the first message comes (RETRY_MAX times at most), then raises OnDataAvailable for
    /// every message on a receive thread. A receive that waits longer than RETRY_DELAY, or a socket
    /// error, raises OnError and sends the start byte again, so a restarted Mars sends again.
    /// </summary>
    public class UDPListener
    {
        private const string TAG = "UDPListener";
        private readonly LoggerAPI logger = new LoggerAPI(TAG);
        private readonly IPEndPoint marsEndPoint;
        private UdpClient mClient;
        private Thread mReceiveThread;
        private volatile bool mIsRunning;
        private bool mIsInit;

        public event EventHandler<UDPListenerInitArgs> OnInit;
        public event EventHandler<UDPListenerDataArgs> OnDataAvailable;
        public event EventHandler<UDPListenerErrorArgs> OnError;

        public UDPListener(string ip, int port)
        {
            marsEndPoint = new IPEndPoint(IPAddress.Parse(ip), port);
        }

        public void Start()
        {
            mClient = new UdpClient(0, marsEndPoint.AddressFamily);
            mClient.Client.ReceiveTimeout = BRARIBEXConstant.RETRY_DELAY;
            if (OperatingSystem.IsWindows())
            {
                // Windows reports a start byte sent to a stopped Mars as a reset on the next
                // receive, which would end each wait at once; the wait must run its full delay.
                const int SIO_UDP_CONNRESET = -1744830452;
                mClient.Client.IOControl(SIO_UDP_CONNRESET, new byte[] { 0 }, null);
            }
            mIsRunning = true;
            mReceiveThread = new Thread(ReceiveLoop) { IsBackground = true, Name = TAG };
            mReceiveThread.Start();
        }

        public void Stop()
        {
            logger.WriteLine(LoggerLevel.LOG, "Stop");
            SendCommand(BRARIBEXConstant.ConnectCmd.CLOSE_VER4_BINARY_RECEIVER);
            mIsRunning = false;
            mClient?.Close();
        }

        private void SendCommand(BRARIBEXConstant.ConnectCmd cmd)
        {
            try
            {
                mClient?.Send(new byte[] { (byte)cmd }, 1, marsEndPoint);
            }
            catch (Exception ex)
            {
                logger.WriteLine(LoggerLevel.ERROR, $"Send {cmd} failed: {ex.Message}");
            }
        }

        private void ReceiveLoop()
        {
            int tries = 0;
            IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
            while (mIsRunning)
            {
                try
                {
                    if (!mIsInit)
                    {
                        if (tries >= BRARIBEXConstant.RETRY_MAX)
                        {
                            logger.WriteLine(LoggerLevel.ERROR, $"No answer after {tries} tries");
                            OnError?.Invoke(this, new UDPListenerErrorArgs() { exception = new TimeoutException("Mars did not answer") });
                            return;
                        }
                        tries++;
                        SendCommand(BRARIBEXConstant.ConnectCmd.START_VER4_BINARY_RECEIVER);
                    }

                    byte[] data = mClient.Receive(ref remote);
                    DateTime receTime = DateTime.Now;
                    if (!mIsInit)
                    {
                        mIsInit = true;
                        logger.WriteLine(LoggerLevel.LOG, $"Found Mars after {tries} tries");
                        OnInit?.Invoke(this, new UDPListenerInitArgs() { isFoundUDPClient = true });
                    }
                    OnDataAvailable?.Invoke(this, new UDPListenerDataArgs() { data = data, receTime = receTime });
                }
                catch (SocketException ex)
                {
                    if (!mIsRunning)
                    {
                        return;
                    }
                    if (mIsInit)
                    {
                        OnError?.Invoke(this, new UDPListenerErrorArgs() { exception = ex });
                        SendCommand(BRARIBEXConstant.ConnectCmd.START_VER4_BINARY_RECEIVER);
                    }
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
            }
        }
    }
}

using PathRecorder.Common;
using System;
using System.Net.Sockets;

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
}

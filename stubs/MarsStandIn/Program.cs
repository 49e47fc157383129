// Stand-in for the Mars tracking server, which these machines lack. It listens on 127.0.0.1 at
// the port given (5500 by default). A socket that sends the start byte (6) gets MARS messages at
// the frame rate (60 a second by default) until it sends the close byte (7). Each message is
// packed here from the MARS format: a 32-byte header, 91 bytes a tracker, an XOR data checksum.
// Usage: MarsStandIn [port] [frames per second]
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MarsStandIn
{
    class Program
    {
        private const byte START_VER4_BINARY_RECEIVER = 6;
        private const byte CLOSE_VER4_BINARY_RECEIVER = 7;
        private const int HEADER_SIZE = 32;
        private const int DEVICE_SIZE = 91;

        private static readonly object clientsLock = new object();
        private static readonly List<IPEndPoint> clients = new List<IPEndPoint>();

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5500;
            int fps = args.Length > 1 ? int.Parse(args[1]) : 60;
            UdpClient server = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            new Thread(() => Listen(server)) { IsBackground = true }.Start();
            Console.WriteLine($"Mars stand-in on 127.0.0.1:{port}, {fps} frames a second");

            Stopwatch clock = Stopwatch.StartNew();
            for (long frame = 0; ; frame++)
            {
                byte[] message = PackMessage(frame, fps);
                lock (clientsLock)
                {
                    foreach (IPEndPoint client in clients)
                    {
                        server.Send(message, message.Length, client);
                    }
                }
                long next = (frame + 1) * 1000 / fps;
                long wait = next - clock.ElapsedMilliseconds;
                if (wait > 0)
                {
                    Thread.Sleep((int)wait);
                }
            }
        }

        private static void Listen(UdpClient server)
        {
            IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
            while (true)
            {
                byte[] cmd;
                try
                {
                    cmd = server.Receive(ref remote);
                }
                catch (SocketException)
                {
                    continue;
                }
                lock (clientsLock)
                {
                    if (cmd.Length == 1 && cmd[0] == START_VER4_BINARY_RECEIVER && !clients.Contains(remote))
                    {
                        clients.Add(new IPEndPoint(remote.Address, remote.Port));
                    }
                    else if (cmd.Length == 1 && cmd[0] == CLOSE_VER4_BINARY_RECEIVER)
                    {
                        clients.Remove(remote);
                    }
                }
            }
        }

        /// <summary>
        /// Three trackers (ports 0, 1, 2) move on circles, turning about the vertical axis; two
        /// base stations (ports 6 and 7) stand still.
        /// </summary>
        private static byte[] PackMessage(long frame, int fps)
        {
            double seconds = (double)frame / fps;
            DateTime now = DateTime.Now;
            int count = 5;
            byte[] data = new byte[HEADER_SIZE + count * DEVICE_SIZE + 1];
            // Format version 0.1.0.0, tracker version 1.0.0.0: major, minor, build(2), revision(2).
            data[1] = 1;
            data[6] = 1;
            data[12] = 0;
            BitConverter.GetBytes((now - new DateTime(2024, 1, 1)).TotalMilliseconds).CopyTo(data, 13);
            data[21] = 1;
            BitConverter.GetBytes((float)fps).CopyTo(data, 22);
            data[26] = (byte)now.Hour;
            data[27] = (byte)now.Minute;
            data[28] = (byte)now.Second;
            data[29] = (byte)(frame % fps);
            data[30] = (byte)count;
            data[31] = Xor(data, 0, 31);

            for (int i = 0; i < count; i++)
            {
                bool isTracker = i < 3;
                int port = isTracker ? i : 6 + (i - 3);
                double angle = isTracker ? seconds * (i + 1) : 0;
                double radius = 1.0 + i * 0.5;
                double[] pose = isTracker
                    ? new double[] { radius * Math.Cos(angle), 1.0 + 0.2 * i, radius * Math.Sin(angle), 0, Math.Sin(angle / 2), 0, Math.Cos(angle / 2) }
                    : new double[] { (i - 3) * 4.0 - 2.0, 2.5, -2.0, 0, 0, 0, 1 };
                int offset = HEADER_SIZE + i * DEVICE_SIZE;
                BitConverter.GetBytes(now.Ticks).CopyTo(data, offset);
                Encoding.ASCII.GetBytes((isTracker ? "TRK" : "BS") + port.ToString("000000")).CopyTo(data, offset + 8);
                data[offset + 20] = 1;
                for (int v = 0; v < pose.Length; v++)
                {
                    BitConverter.GetBytes(pose[v]).CopyTo(data, offset + 21 + v * 8);
                }
                // Coordinate (right-handed) and the focus, zoom and iris flags with their values
                // stay 0; the port byte ends the record.
                data[offset + 90] = (byte)port;
            }
            data[data.Length - 1] = Xor(data, HEADER_SIZE, count * DEVICE_SIZE);
            return data;
        }

        private static byte Xor(byte[] data, int start, int count)
        {
            byte sum = 0;
            for (int i = start; i < start + count; i++)
            {
                sum ^= data[i];
            }
            return sum;
        }
    }
}

// Stand-in for the DiskSense unit: the device end of Communication.Tcp.TcpPacketGateway.
// It listens on 127.0.0.1 on the gateway's three ports (GPIO, request/response, notify; by default
// 3333, 4444 and 5555, or the three ports given as arguments) and speaks the gateway's framing:
// a 5-byte header (payload length, 4 bytes little-endian, then the one-byte sum of the payload),
// then the payload. Every packet that arrives on any of the ports is answered on the same
// connection with a packet computed from it: its payload echoed under a freshly computed header.
// On the request/response and GPIO ports that is the reply the gateway waits for; on the notify
// port it is the one notification sent back for each packet.
// The gateway reads a header on until all 5 bytes have arrived; each answer goes out in one
// write. A packet whose sum does not match drops the link.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Stubs
{
    static class DiskSense
    {
        static void Main(string[] args)
        {
            ushort[] ports = { 3333, 4444, 5555 };
            for (int i = 0; i < args.Length && i < ports.Length; i++) {
                ports[i] = ushort.Parse(args[i]);
            }

            foreach (ushort port in ports) {
                TcpListener listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                new Thread(() => Accept(listener)).Start();
            }
            Console.WriteLine("DiskSense stand-in on 127.0.0.1:" + string.Join(",", ports));
        }

        static void Accept(TcpListener listener)
        {
            while (true) {
                Socket socket = listener.AcceptSocket();
                new Thread(() => Serve(socket)) { IsBackground = true }.Start();
            }
        }

        static void Serve(Socket socket)
        {
            byte[] header = new byte[5];
            try {
                while (ReadAll(socket, header)) {
                    byte[] payload = new byte[BitConverter.ToInt32(header, 0)];
                    if (!ReadAll(socket, payload) || Sum(payload) != header[4]) {
                        break;
                    }

                    byte[] answer = new byte[5 + payload.Length];
                    BitConverter.GetBytes(payload.Length).CopyTo(answer, 0);
                    answer[4] = Sum(payload);
                    payload.CopyTo(answer, 5);
                    socket.Send(answer);
                }
            } catch (SocketException) {
            }
            socket.Close();
        }

        /// <summary>
        /// Fills the buffer; false when the peer closed first.
        /// </summary>
        static bool ReadAll(Socket socket, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length) {
                int got = socket.Receive(buffer, read, buffer.Length - read, SocketFlags.None);
                if (got == 0) {
                    return false;
                }
                read += got;
            }
            return true;
        }

        static byte Sum(byte[] data)
        {
            byte sum = 0;
            foreach (byte b in data) {
                sum += b;
            }
            return sum;
        }
    }
}

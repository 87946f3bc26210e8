using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Common;
using Communication.Tcp;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts a stand-in of stubs/ (copied next to the tests) unless something already listens on its port.
    /// </summary>
    public static class StandIn
    {
        public static Process Start(string exe, int port, string args = "")
        {
            if (Listening(port))
                return null;
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "\" " + args) {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            Process process = Process.Start(info);
            for (int i = 0; i < 100 && !Listening(port); i++)
                Thread.Sleep(100);
            return process;
        }

        public static void Stop(Process process)
        {
            if (process == null)
                return;
            process.Kill();
            process.WaitForExit();
        }

        public static bool Listening(int port)
        {
            try {
                using (TcpClient client = new TcpClient()) {
                    client.Connect(IPAddress.Loopback, port);
                    return true;
                }
            } catch (SocketException) {
                return false;
            }
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>
    /// The DiskSense stand-in on the gateway's default ports, for all tests of the class.
    /// </summary>
    public sealed class DiskSenseStandIn : IDisposable
    {
        readonly Process __Process = StandIn.Start("DiskSense.exe", 5555);

        public void Dispose()
        {
            StandIn.Stop(__Process);
        }
    }

    [Collection("Insight.cfg")]
    public class GatewayTests : IClassFixture<DiskSenseStandIn>, IDisposable
    {
        static readonly string CfgPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Insight.cfg");
        readonly string __Saved = File.Exists(CfgPath) ? File.ReadAllText(CfgPath) : null;

        public void Dispose()
        {
            if (__Saved == null)
                File.Delete(CfgPath);
            else
                File.WriteAllText(CfgPath, __Saved);
        }

        /// <summary>
        /// A gateway to the host that Insight.cfg names, set to 127.0.0.1 here; port 0 is the default port.
        /// </summary>
        static TcpPacketGateway Gateway(ushort port = 0)
        {
            InsightConfiguration cfg = new InsightConfiguration();
            cfg.DiskSenseIp = "127.0.0.1";
            cfg.SaveXml();
            cfg = new InsightConfiguration();
            cfg.ReadXml();
            Assert.Equal("127.0.0.1", cfg.DiskSenseIp);
            return new TcpPacketGateway(cfg.DiskSenseIp, port, port, port);
        }

        [Fact]
        public void RequestsAndGPIOGetTheirReplies()
        {
            TcpPacketGateway gateway = Gateway();
            gateway.ConnectToServer();
            Assert.True(gateway.IsConnected);

            byte[] request = { 1, 2, 3, 250 };
            Assert.Equal(request, gateway.Send(request));
            byte[] gpio = { 9, 8 };
            Assert.Equal(gpio, gateway.SendToGPIO(gpio));
            byte[] large = Enumerable.Range(0, 20000).Select(i => (byte)(i * 7)).ToArray();
            Assert.Equal(large, gateway.Send(large));

            Assert.Throws<TcpCommunicationException>(() => gateway.Send(Encoding.ASCII.GetBytes("BAD-CHECKSUM")));

            gateway.Stop();
            Assert.False(gateway.IsConnected);
        }

        [Fact]
        public void NotificationsRaiseDataReceived()
        {
            TcpPacketGateway gateway = Gateway();
            gateway.ConnectToServer();
            Assert.Throws<TcpCommunicationException>(() => gateway.Listen());

            BlockingCollection<byte[]> received = new BlockingCollection<byte[]>();
            gateway.DataReceived += (sender, e) => received.Add(e.Data);
            gateway.Listen();
            byte[] notification = { 42, 0, 7 };
            gateway.Notify(notification);
            byte[] data;
            Assert.True(received.TryTake(out data, 10000, TestContext.Current.CancellationToken));
            Assert.Equal(notification, data);

            gateway.Stop();
            Assert.False(gateway.IsConnected);
        }

        [Fact]
        public void ConnectingToNothingFails()
        {
            TcpPacketGateway gateway = Gateway((ushort)StandIn.FreePort());
            Assert.Throws<TcpCommunicationException>(() => gateway.ConnectToServer());
            Assert.False(gateway.IsConnected);
        }
    }

    public class ErrorReportTests
    {
        [Fact]
        public void SendMailReturnsTheServersAnswer()
        {
            // Mono's WebRequest takes its proxy from http_proxy when it first needs one.
            int port = StandIn.FreePort();
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + port + "/");
            string report = "read error & retry=3 at 50% (a+b)/c?\r\nсектор 7";

            Process server = StandIn.Start("ErrorReport.exe", port, port.ToString());
            try {
                Assert.Equal(report, Helper.SendMail(report));
            } finally {
                StandIn.Stop(server);
            }
            Assert.Equal("", Helper.SendMail(report));
        }
    }
}

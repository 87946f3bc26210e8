/*
 * Tests TcpPacketGateway and Helper.SendMail against helper executables started under mono on
 * ports that were free a moment before. The DiskSenseStandIn fixture runs DiskSense.exe once for
 * the whole GatewayTests class, and each test builds its gateway through Gateway, which first
 * round-trips the loopback address through Insight.cfg. Each GatewayTests instance saves that
 * file's text and restores it on Dispose. One test plays the device itself with TcpListeners to
 * feed malformed replies, and one starts its own DiskSense.exe so it can kill it.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Communication.Tcp;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts the stand-ins of stubs/ (copied next to the tests) on free ports, so that no other run clashes.
    /// </summary>
    public static class StandIn
    {
        /// <summary>Starts Exe with the ports as its arguments and waits until it listens on the last one.</summary>
        public static Process Start(string Exe, params int[] Ports)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Exe) + "\" " + string.Join(" ", Ports)) {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            Process process = Process.Start(info);
            // Polls every 100 ms for up to 600 rounds, about a minute, until the last port accepts
            // a connection or the process exits; only the last port is probed.
            for (int i = 0; i < 600 && !process.HasExited && !Listening(Ports[Ports.Length - 1]); i++)
                Thread.Sleep(100);
            // A process that exited while starting fails the test here, not in a later connect.
            Assert.False(process.HasExited, Exe + " did not start");
            return process;
        }

        public static void Stop(Process Process)
        {
            // WaitForExit after Kill makes sure the process is gone before the caller goes on.
            Process.Kill();
            Process.WaitForExit();
        }

        static bool Listening(int Port)
        {
            try {
                using (TcpClient client = new TcpClient()) {
                    client.Connect(IPAddress.Loopback, Port);
                    return true;
                }
            } catch (SocketException) {
                return false;
            }
        }

        /// <summary>Count distinct ports that nothing listens on.</summary>
        public static int[] FreePorts(int Count)
        {
            // All listeners stay open together while their ports are collected, so the system
            // cannot hand out the same port twice. They are stopped before returning so the caller
            // can bind the ports.
            TcpListener[] listeners = new TcpListener[Count];
            for (int i = 0; i < Count; i++) {
                listeners[i] = new TcpListener(IPAddress.Loopback, 0);
                listeners[i].Start();
            }
            int[] ports = listeners.Select(l => ((IPEndPoint)l.LocalEndpoint).Port).ToArray();
            foreach (TcpListener l in listeners)
                l.Stop();
            return ports;
        }
    }

    /// <summary>
    /// The DiskSense stand-in on three free ports (GPIO, request/response, notify), for all tests of the class.
    /// </summary>
    public sealed class DiskSenseStandIn : IDisposable
    {
        public readonly int[] Ports = StandIn.FreePorts(3);
        readonly Process __Process;

        public DiskSenseStandIn()
        {
            __Process = StandIn.Start("DiskSense.exe", Ports);
        }

        public void Dispose()
        {
            StandIn.Stop(__Process);
        }
    }

    /// <summary>
    /// Classes in the same xUnit collection do not run in parallel, so tests sharing Insight.cfg do
    /// not overwrite each other's file.
    /// </summary>
    [Collection("Insight.cfg")]
    public class GatewayTests : IClassFixture<DiskSenseStandIn>, IDisposable
    {
        readonly int[] __Ports;
        static readonly string CfgPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Insight.cfg");
        /// <summary>
        /// xUnit creates a new instance for each test, so this captures the file as it was before
        /// that test; null records that no file existed.
        /// </summary>
        readonly string __Saved = File.Exists(CfgPath) ? File.ReadAllText(CfgPath) : null;

        public GatewayTests(DiskSenseStandIn Device)
        {
            __Ports = Device.Ports;
        }

        public void Dispose()
        {
            if (__Saved == null)
                File.Delete(CfgPath);
            else
                File.WriteAllText(CfgPath, __Saved);
        }

        /// <summary>
        /// A gateway to the host that Insight.cfg names, set to 127.0.0.1 here, on the given ports.
        /// </summary>
        static TcpPacketGateway Gateway(int[] Ports)
        {
            InsightConfiguration cfg = new InsightConfiguration();
            cfg.DiskSenseIp = "127.0.0.1";
            // Saves, then reads into a new object, so the address the gateway gets has passed
            // through the XML file.
            cfg.SaveXml();
            cfg = new InsightConfiguration();
            cfg.ReadXml();
            Assert.Equal("127.0.0.1", cfg.DiskSenseIp);
            return new TcpPacketGateway(cfg.DiskSenseIp, (ushort)Ports[0], (ushort)Ports[1], (ushort)Ports[2]);
        }

        [Fact]
        public void RequestsAndGPIOGetTheirReplies()
        {
            TcpPacketGateway gateway = Gateway(__Ports);
            gateway.ConnectToServer();
            Assert.True(gateway.IsConnected);

            // The device echoes each request and GPIO message, so every reply equals what was
            // sent. The 20000-byte payload, whose values wrap at 256, is far larger than the other
            // messages.
            byte[] request = { 1, 2, 3, 250 };
            Assert.Equal(request, gateway.Send(request));
            byte[] gpio = { 9, 8 };
            Assert.Equal(gpio, gateway.SendToGPIO(gpio));
            byte[] large = Enumerable.Range(0, 20000).Select(i => (byte)(i * 7)).ToArray();
            Assert.Equal(large, gateway.Send(large));

            gateway.Stop();
            Assert.False(gateway.IsConnected);
        }

        [Fact]
        public void SplitHeaderIsJoinedWrongSumAndCutReplyFail()
        {
            // A device of the test's own that answers three requests of 6 bytes each: with the header
            // in two pieces, with a sum one off, and with 1 of 3 bytes before it closes the link.
            TcpListener[] device = StandIn.FreePorts(3).Select(p => new TcpListener(IPAddress.Loopback, p)).ToArray();
            foreach (TcpListener l in device)
                l.Start();
            TcpPacketGateway gateway = Gateway(device.Select(l => ((IPEndPoint)l.LocalEndpoint).Port).ToArray());
            gateway.ConnectToServer();
            // Only the request/response listener is accepted; the GPIO and notify listeners stay
            // open but are never accepted.
            Socket link = device[1].AcceptSocket();
            // Receive may return fewer bytes than asked, so this loops until all 6 bytes of one
            // request have arrived.
            Action request = () => { byte[] b = new byte[6]; for (int n = 0; n < 6; ) n += link.Receive(b, n, 6 - n, SocketFlags.None); };
            // The device task waits for each request before replying. The first reply goes out in
            // two writes 200 ms apart, so its header reaches the gateway in pieces. The second
            // reply matches the first except for its last byte. The third is cut short, and then
            // the sending side is shut down.
            Task answer = Task.Run(() => {
                request();
                link.Send(new byte[] { 1, 0 });
                Thread.Sleep(200);
                link.Send(new byte[] { 0, 0, 8, 8 });
                request();
                link.Send(new byte[] { 1, 0, 0, 0, 8, 7 });
                request();
                link.Send(new byte[] { 3, 0, 0, 0, 9, 4 });
                link.Shutdown(SocketShutdown.Send);
            });
            // The joined reply yields the payload 8, and the next reply, with its wrong sum,
            // throws TcpCommunicationException.
            Assert.Equal(new byte[] { 8 }, gateway.Send(new byte[] { 7 }));
            Assert.Throws<TcpCommunicationException>(() => gateway.Send(new byte[] { 7 }));
            // Runs on a task with a 10-second Wait, so a gateway stuck waiting for bytes fails the
            // test instead of hanging it; Wait wraps the gateway's exception in
            // AggregateException.
            Task cut = Task.Run(() => gateway.Send(new byte[] { 7 }));
            AggregateException lost = Assert.Throws<AggregateException>(() => cut.Wait(10000));
            Assert.IsType<ServerConnectionLostException>(lost.InnerException);
            // Waiting for the device task before cleanup ensures all three replies were sent.
            answer.Wait();
            gateway.Stop();
            link.Close();
            foreach (TcpListener l in device)
                l.Stop();
        }

        [Fact]
        public void NotificationsRaiseDataReceived()
        {
            TcpPacketGateway gateway = Gateway(__Ports);
            gateway.ConnectToServer();
            Assert.Throws<TcpCommunicationException>(() => gateway.Listen());

            // Received payloads are queued, so the test thread can wait for one with a timeout.
            BlockingCollection<byte[]> received = new BlockingCollection<byte[]>();
            gateway.DataReceived += (sender, e) => received.Add(e.Data);
            gateway.Listen();
            byte[] notification = { 42, 0, 7 };
            gateway.Notify(notification);
            byte[] data;
            // Waits up to 10 s and stops early if the test run is cancelled.
            Assert.True(received.TryTake(out data, 10000, TestContext.Current.CancellationToken));
            Assert.Equal(notification, data);

            gateway.Stop();
            Assert.False(gateway.IsConnected);
        }

        [Fact]
        public void ConnectingToNothingFails()
        {
            // Nothing listens on ports just found free, so connecting fails and IsConnected stays
            // false.
            TcpPacketGateway gateway = Gateway(StandIn.FreePorts(3));
            Assert.Throws<TcpCommunicationException>(() => gateway.ConnectToServer());
            Assert.False(gateway.IsConnected);
            Assert.Throws<TcpCommunicationException>(() => new TcpPacketGateway("localhost", 1, 2, 3).ConnectToServer());
        }

        [Fact]
        public void LosingTheUnitEndsInConnectionLost()
        {
            int[] ports = StandIn.FreePorts(3);
            // This test uses its own process rather than the shared fixture, because killing the
            // fixture's process would break the class's other tests.
            Process device = StandIn.Start("DiskSense.exe", ports);
            TcpPacketGateway gateway = Gateway(ports);
            gateway.ConnectToServer();
            Assert.Equal(new byte[] { 1 }, gateway.Send(new byte[] { 1 }));
            StandIn.Stop(device);
            // Once the link is gone, every later Send throws ServerConnectionLostException, not
            // only the first.
            Assert.Throws<ServerConnectionLostException>(() => gateway.Send(new byte[] { 2 }));
            Assert.Throws<ServerConnectionLostException>(() => gateway.Send(new byte[] { 3 }));
            gateway.Stop();
        }
    }

    public class ErrorReportTests
    {
        [Fact]
        public void SendMailReturnsTheServersAnswer()
        {
            // Mono's WebRequest takes its proxy from http_proxy when it first needs one.
            int port = StandIn.FreePorts(1)[0];
            // The proxy variable points at the port the ErrorReport.exe server will listen on, so
            // SendMail's request goes there; it is set before the first request.
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + port + "/");
            // The report holds characters that are special in URLs and forms, a CRLF and non-ASCII
            // text, so an exact echo shows they survive the round trip.
            string report = "read error & retry=3 at 50% (a+b)/c?\r\nсектор 7";

            Process server = StandIn.Start("ErrorReport.exe", port);
            try {
                Assert.Equal(report, Helper.SendMail(report));
            } finally {
                StandIn.Stop(server);
            }
            // With the server stopped, SendMail returns an empty string instead of throwing.
            Assert.Equal("", Helper.SendMail(report));
        }
    }
}

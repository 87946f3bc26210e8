// Stand-in for the error-report server that Common.Helper.SendMail posts to
// (POST http://errors.example/cgi-bin/erp.py with the form body err=<URL-encoded report>).
// SendMail names its host itself, so clients reach this stand-in as their HTTP proxy: run them with
// http_proxy=http://127.0.0.1:<port> (Mono's WebRequest honours it). It listens on 127.0.0.1 on the
// port given as its argument (8089 by default), appends each decoded report to ErrorReports.log in
// its folder and answers it with the decoded err text (UTF-8, plain text).
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;

namespace Stubs
{
    static class ErrorReport
    {
        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8089;
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ErrorReports.log");
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Error-report stand-in on 127.0.0.1:" + port);

            while (true) {
                using (TcpClient client = listener.AcceptTcpClient()) {
                    try {
                        Serve(client.GetStream(), log);
                    } catch (IOException) {
                    }
                }
            }
        }

        static void Serve(NetworkStream stream, string log)
        {
            int contentLength = 0;
            bool expectContinue = false;
            string line;
            ReadLine(stream);
            while ((line = ReadLine(stream)) != "") {
                int colon = line.IndexOf(':');
                if (colon < 0) {
                    continue;
                }
                string name = line.Substring(0, colon).Trim();
                string value = line.Substring(colon + 1).Trim();
                if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) {
                    contentLength = int.Parse(value);
                } else if (name.Equals("Expect", StringComparison.OrdinalIgnoreCase) && value.Equals("100-continue", StringComparison.OrdinalIgnoreCase)) {
                    expectContinue = true;
                }
            }
            if (expectContinue) {
                Write(stream, Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
            }

            byte[] body = new byte[contentLength];
            for (int read = 0; read < body.Length; ) {
                int got = stream.Read(body, read, body.Length - read);
                if (got == 0) {
                    return;
                }
                read += got;
            }

            string report = HttpUtility.ParseQueryString(Encoding.ASCII.GetString(body))["err"] ?? "";
            File.AppendAllText(log, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + report + Environment.NewLine);

            byte[] answer = Encoding.UTF8.GetBytes(report);
            Write(stream, Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: " + answer.Length + "\r\nConnection: close\r\n\r\n"));
            Write(stream, answer);
        }

        /// <summary>
        /// Reads one header line (without its CR LF), byte by byte so no body byte is taken.
        /// </summary>
        static string ReadLine(NetworkStream stream)
        {
            StringBuilder line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) != -1 && b != '\n') {
                if (b != '\r') {
                    line.Append((char)b);
                }
            }
            if (b == -1) {
                throw new IOException("connection closed in the header");
            }
            return line.ToString();
        }

        static void Write(NetworkStream stream, byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}

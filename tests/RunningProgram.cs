/*
 * Starts the program as a child process on a pseudo-terminal made by script, on two free loopback
 * ports, and reads its output on a background thread so tests can wait for log lines. That thread
 * also answers the console's cursor position query, and PressEscape types ESC only after that
 * answer. Dispose presses ESC if the program still runs and kills it if it has not exited within
 * 20 seconds. Tests are not run in parallel, since every program shares fixed paths such as
 * FramePath.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EZBPi.Tests
{
    // The program as the README starts it: stubs/start.sh on a terminal (script), on free loopback ports.
    public sealed class RunningProgram : IDisposable
    {
        /// <summary>
        /// Four levels above the test binary's folder; stubs/start.sh and the thermal file are
        /// found from here.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        public static readonly string FramePath = Path.Combine(Path.GetTempPath(), "ezbpi_test_frame.jpg");
        public readonly int EZBPort = FreePort();
        public readonly int CameraPort = FreePort();
        public readonly Process Process;
        private readonly StringBuilder _output = new StringBuilder();
        private readonly ManualResetEventSlim _answered = new ManualResetEventSlim();

        public RunningProgram() : this("-verbose")
        {
            WaitFor("Press ESC to quit");
        }

        internal RunningProgram(string options)
        {
            // script -qfec runs the quoted command on a pseudo-terminal, quietly, flushing output
            // and returning the command's exit code; its transcript goes to /dev/null.
            var info = new ProcessStartInfo("script", $"-qfec \"stubs/start.sh {options} -ezb={EZBPort} -camera={CameraPort}\" /dev/null")
            {
                WorkingDirectory = Root,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            info.EnvironmentVariables["CAMERA_FRAME"] = FramePath;
            info.EnvironmentVariables["TERM"] = "xterm";
            Process = Process.Start(info);
            new Thread(() =>
            {
                // Reads one char at a time so the query can be answered as soon as its last char
                // arrives.
                for (int c; (c = Process.StandardOutput.Read()) != -1;)
                {
                    lock (_output)
                        _output.Append((char)c);
                    // Like a terminal, answer the console's cursor position query.
                    if (c == 'n' && Output.EndsWith("\x1b[6n"))
                    {
                        Type("\x1b[1;1R");
                        _answered.Set();
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public string Output
        {
            get { lock (_output) return _output.ToString(); }
        }

        /// <summary>
        /// Binding port 0 lets the system pick an unused port, which is freed again for the program
        /// to bind.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static NetworkStream Connect(int port)
        {
            var stream = new TcpClient("127.0.0.1", port).GetStream();
            stream.ReadTimeout = 5000;
            return stream;
        }

        public static byte[] Read(Stream stream, int count)
        {
            var data = new byte[count];
            // A zero-byte read means the peer closed before count bytes came, and fails the test.
            for (int read = 0, n; read < count; read += n)
            {
                n = stream.Read(data, read, count - read);
                Assert.NotEqual(0, n);
            }
            return data;
        }

        public void WaitFor(string text)
        {
            // Polls up to 400 × 50 ms, 20 seconds in all, before asserting.
            for (int i = 0; i < 400 && !Output.Contains(text); i++)
                Thread.Sleep(50);
            Assert.Contains(text, Output);
        }

        public void PressEscape()
        {
            Assert.True(_answered.Wait(20000), Output);
            Type("\x1b");
        }

        private void Type(string keys)
        {
            Process.StandardInput.Write(keys);
            Process.StandardInput.Flush();
        }

        public void Dispose()
        {
            if (!Process.HasExited)
                PressEscape();
            if (!Process.WaitForExit(20000))
                Process.Kill();
        }
    }
}

/*
 * Tests parts of the program in-process: the command-line parser, the TCP server's client list,
 * closing and stopping, and the handler that joins JPEG buffers into frames.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace EZBPi.Tests
{
    public class UnitTests
    {
        [Fact]
        public void CmdLineParserReadsValuesIgnoringCaseAndFallsBackToDefaults()
        {
            var parser = new CmdLineParser(new[] { "-EZB=2323", "-verbose", "-serialPort=/tmp/ezbpi_serial" });
            // Keys match regardless of case, so -EZB=2323 is found as ezb; camera is absent, so
            // its default comes back.
            Assert.Equal(2323, parser.GetValue("ezb", 23));
            Assert.Equal(24, parser.GetValue("camera", 24));
            Assert.Equal("/tmp/ezbpi_serial", parser.GetValue("serialPort", "/dev/serial0"));
            Assert.True(parser.DoesExist("verbose"));
            Assert.False(parser.DoesExist("h"));
        }

        [Fact]
        public void TCPServerListsClosesAndStopsClients()
        {
            var port = RunningProgram.FreePort();
            var server = new TCPServer();
            // A client is closed once its handler runs, as the program's handlers do.
            server.OnConnection += (tcpClient, clientStream, id) => { clientStream.WriteByte(1); while (clientStream.ReadByte() != -1) { } };
            // The first connection's log waits until a client has connected and reset, so the listener meets a reset connection next.
            var reset = new ManualResetEventSlim();
            var dropped = new ManualResetEventSlim();
            // Any log starting with "Error" counts as the reset connection having been handled.
            server.OnLog += (time, text) => { if (text.StartsWith("TCP Connection")) reset.Wait(5000); else if (text.StartsWith("Error")) dropped.Set(); };
            server.Start(port);
            using (var first = new TcpClient())
            {
                // Start returns before its thread listens.
                for (int i = 0; i < 100 && !first.Connected; i++)
                {
                    try { first.Connect("127.0.0.1", port); }
                    catch (SocketException) { Thread.Sleep(50); }
                }
                using (var resetting = new TcpClient("127.0.0.1", port))
                    resetting.Client.LingerState = new LingerOption(true, 0);
                reset.Set();
                first.GetStream().ReadTimeout = 5000;
                Assert.Equal(1, first.GetStream().ReadByte());
                Assert.True(dropped.Wait(5000));
                // Only one client is listed: it has id 0 and the first client's local port, while
                // the reset one is not listed.
                var client = Assert.Single(server.GetConnectedClients());
                Assert.Equal(0, client.Id);
                Assert.Equal(((IPEndPoint)first.Client.LocalEndPoint).Port, client.RemotePort);
                server.CloseClientById(client.Id);
                // -1 is end of stream: the client sees it once it is closed by id.
                Assert.Equal(-1, first.GetStream().ReadByte());
            }
            using (var second = new TcpClient("127.0.0.1", port))
            {
                second.GetStream().ReadTimeout = 5000;
                Assert.Equal(1, second.GetStream().ReadByte());
                server.Stop();
                Assert.False(server.IsRunning);
                // Stop also closes the clients still connected.
                Assert.Equal(-1, second.GetStream().ReadByte());
            }
        }

        [Fact]
        public void InMemoryImageHandlerHandsOnAWholeFrameOnceItEnds()
        {
            var frames = new List<byte[]>();
            var handler = new InMemoryImageHandler(frames.Add);
            // A frame is handed on only when a buffer ends in FF D9; the second buffer holds the
            // marker part-way through and ends nothing.
            handler.Process(new byte[] { 0xFF, 0xD8, 0x01 });
            handler.Process(new byte[] { 0xFF, 0xD9, 0x02 });
            Assert.Empty(frames);
            handler.Process(new byte[] { 0x03, 0xFF, 0xD9 });
            // A buffer ending in FF D9 is a frame on its own even without a start marker, as 04 FF
            // D9 shows.
            handler.Process(new byte[] { 0x04, 0xFF, 0xD9 });
            Assert.Equal(new[] { new byte[] { 0xFF, 0xD8, 0x01, 0xFF, 0xD9, 0x02, 0x03, 0xFF, 0xD9 }, new byte[] { 0x04, 0xFF, 0xD9 } }, frames);
        }
    }
}

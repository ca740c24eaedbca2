/*
 * Drives one program, shared through the RunningProgram fixture, over loopback sockets: tests
 * write raw command bytes to its EZ-B port and read back an exact number of answer bytes, read
 * frames from its camera port, or catch its UDP announcements. Every test talks to the same
 * process, so state such as the serial setup carries from one test to the next.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace EZBPi.Tests
{
    // The jobs of one running program, started with -verbose.
    public class ProgramTests : IClassFixture<RunningProgram>
    {
        private readonly RunningProgram _program;

        public ProgramTests(RunningProgram program)
        {
            _program = program;
        }

        /// <summary>
        /// Reads exactly answerLength bytes, so an unexpected extra answer byte stays queued and
        /// shows up at the start of the next Send's result.
        /// </summary>
        private static byte[] Send(NetworkStream stream, int answerLength, params byte[] command)
        {
            stream.Write(command, 0, command.Length);
            return RunningProgram.Read(stream, answerLength);
        }

        [Fact]
        public void DiscoveryAnnouncesBothPorts()
        {
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 4242)))
            {
                udp.Client.ReceiveTimeout = 10000;
                var messages = new[] { "", "" };
                IPEndPoint from = null;
                // Fills both slots: messages starting with "EZ-B" go to slot 0 and any other to
                // slot 1. The ten-second timeout makes Receive throw if one kind never comes.
                while (messages.Contains(""))
                {
                    var message = Encoding.ASCII.GetString(udp.Receive(ref from));
                    messages[message.StartsWith("EZ-B") ? 0 : 1] = message;
                }
                Assert.Matches($@"^EZ-B\|\|EZBPi Server\|\|[0-9.]+\|\|{_program.EZBPort}$", messages[0]);
                Assert.Matches($@"^Camera\|\|Pi Camera\|\|[0-9.]+\|\|{_program.CameraPort}$", messages[1]);
            }
        }

        [Fact]
        public void PingAndFirmwareId()
        {
            using (var stream = RunningProgram.Connect(_program.EZBPort))
            {
                Assert.Equal(new byte[] { 0xDE }, Send(stream, 1, 0x55));
                Assert.Equal(new byte[] { 12, 0, 0, 0 }, Send(stream, 4, 0xFD));
            }
        }

        [Fact]
        public void DigitalPortsOnOffAndGet()
        {
            using (var stream = RunningProgram.Connect(_program.EZBPort))
            {
                // Only the 0x94-based bytes answer. The first send expects 0x01 for 5 after 0x64 +
                // 5. The second expects 0x00 for 5 after 0x7C + 5, while 6 still reads 0x01.
                Assert.Equal(new byte[] { 0x01 }, Send(stream, 1, 0x64 + 6, 0x64 + 5, 0x94 + 5));
                Assert.Equal(new byte[] { 0x00, 0x01 }, Send(stream, 2, 0x7C + 5, 0x94 + 5, 0x94 + 6));
            }
        }

        [Fact]
        public void I2CCommandsTakeExactlyTheirArguments()
        {
            using (var stream = RunningProgram.Connect(_program.EZBPort))
            {
                // 0xDE must land at indexes 0, 4 and 5, so 0x0B 0x50 3 answers three bytes and
                // 0x04 0x11 answers none. An argument 0xFD read as a command would insert four
                // bytes and shift them.
                var answer = Send(stream, 6, 0x0A, 0x50, 2, 0xFD, 0xFD, 0x55, 0x0B, 0x50, 3, 0x55, 0x04, 0x11, 0xFD, 0xFD, 0xFD, 0xFD, 0x55);
                Assert.Equal(new byte[] { 0xDE, 0xDE, 0xDE }, new[] { answer[0], answer[4], answer[5] });
            }
        }

        [Fact]
        public void SoundStreamCommandsTakeExactlyTheirArguments()
        {
            using (var stream = RunningProgram.Connect(_program.EZBPort))
            {
                // An argument 0xFD read as a command would put its four-byte answer ahead of the
                // ping's 0xDE.
                Assert.Equal(new byte[] { 0xDE }, Send(stream, 1, 0xFE, 0x00, 0xFE, 0x01, 3, 0xFD, 0xFD, 0xFD, 0xFE, 0x02, 0x55));
            }
        }

        [Fact]
        public void CpuTemperatureComesFromTheThermalFile()
        {
            var value = Convert.ToInt32(File.ReadAllText(Path.Combine(RunningProgram.Root, "stubs/thermal/thermal_zone0/temp")));
            using (var stream = RunningProgram.Connect(_program.EZBPort))
            {
                // The fraction is dropped before scaling: 45123 gives 45, and 45 × 38.2097… =
                // 1719.4, which truncates to 1719. That value is read back as a little-endian
                // two-byte number.
                Assert.Equal((int)((value / 1000) * 38.20969937305786), BitConverter.ToUInt16(Send(stream, 2, 0x04, 0x03), 0));
            }
        }

        [Fact]
        public void UartBeforeAndAfterInit()
        {
            using (var stream = RunningProgram.Connect(_program.EZBPort))
            {
                // Before setup, 0x04 0x07 answers two zero bytes and 0x04 0x08 3 0 answers three
                // zero bytes.
                Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0xDE }, Send(stream, 6, 0x04, 0x07, 0x04, 0x08, 3, 0, 0x55));

                Assert.Equal(new byte[] { 0xDE }, Send(stream, 1, 0x04, 0x05, 0x00, 0xC2, 0x01, 0x00, 0x04, 0x06, 3, 0, (byte)'a', (byte)'b', (byte)'c', 0x55));
                using (var deviceIn = new FileStream("/tmp/ezbpi_serial_device", FileMode.Open, FileAccess.Read, FileShare.Write))
                using (var deviceOut = new FileStream("/tmp/ezbpi_serial_device", FileMode.Open, FileAccess.Write, FileShare.Read))
                {
                    // The read runs on a task so that a device that never gets the bytes fails the
                    // five-second wait rather than blocking the test.
                    var received = System.Threading.Tasks.Task.Run(() => RunningProgram.Read(deviceIn, 3));
                    Assert.True(received.Wait(5000));
                    Assert.Equal("abc", Encoding.ASCII.GetString(received.Result));

                    deviceOut.Write(Encoding.ASCII.GetBytes("xyz"), 0, 3);
                    deviceOut.Flush();
                    // The program picks up "xyz" some time after it is written, so this polls up
                    // to 100 × 50 ms until the two-byte count reaches 3.
                    for (int i = 0; i < 100 && BitConverter.ToUInt16(Send(stream, 2, 0x04, 0x07), 0) < 3; i++)
                        Thread.Sleep(50);
                    Assert.Equal(new byte[] { 3, 0 }, Send(stream, 2, 0x04, 0x07));
                    Assert.Equal("xyz", Encoding.ASCII.GetString(Send(stream, 3, 0x04, 0x08, 3, 0)));
                }
            }
        }

        [Fact]
        public void CameraStreamsFramesToEachClient()
        {
            // The frame is 5004 bytes between JPEG start and end markers, with no 0xFF inside. The
            // stub encoder hands it on in two 2502-byte buffers, so it matches only if the program
            // joins them again.
            var frame = new byte[] { 0xFF, 0xD8 }.Concat(Enumerable.Range(0, 5000).Select(i => (byte)(i % 200))).Concat(new byte[] { 0xFF, 0xD9 }).ToArray();
            File.WriteAllBytes(RunningProgram.FramePath, frame);
            for (int client = 0; client < 2; client++)
            {
                using (var stream = RunningProgram.Connect(_program.CameraPort))
                {
                    for (int i = 0; i < 3; i++)
                    {
                        // Each frame comes as "EZIMG", then a four-byte little-endian length, then
                        // the frame bytes.
                        Assert.Equal("EZIMG", Encoding.ASCII.GetString(RunningProgram.Read(stream, 5)));
                        Assert.Equal(frame.Length, BitConverter.ToInt32(RunningProgram.Read(stream, 4), 0));
                        Assert.Equal(frame, RunningProgram.Read(stream, frame.Length));
                    }
                }
                // The first client is expected as tty:0 and the second as tty:1. Waiting for the
                // line makes sure one client is gone before the next connects.
                _program.WaitFor($"Camera disconnected on tty:{client}");
            }
        }

        [Fact]
        public void VerboseLogsAnUnknownCommandAndGoesOn()
        {
            using (var stream = RunningProgram.Connect(_program.EZBPort))
            {
                // 0xC0, logged as 192, is no command, yet the ping after it still answers.
                Assert.Equal(new byte[] { 0xDE }, Send(stream, 1, 0xC0, 0x55));
            }
            _program.WaitFor("Unknown command: 192");
        }
    }
}

/*
 * Starts the program with given options and checks that usage and argument errors exit before the
 * prompt, and that without -verbose it serves a ping and quits cleanly on ESC.
 */
using Xunit;

namespace EZBPi.Tests
{
    public class StartTests
    {
        [Fact]
        public void CommandLineUsageAndMissingValue()
        {
            using (var program = new RunningProgram("-?"))
            {
                // Output is read by a separate thread, so the text is waited for even after the
                // process has exited.
                Assert.True(program.Process.WaitForExit(20000));
                program.WaitFor("-ezb=<port> -camera=<port> -verbose -serialPort=/dev/serial0 -broadcast=<address>");
                Assert.DoesNotContain("Press ESC to quit", program.Output);
            }
            using (var program = new RunningProgram("-ezb"))
            {
                Assert.True(program.Process.WaitForExit(20000));
                program.WaitFor("Commandline argument ezb is missing value");
                Assert.DoesNotContain("Press ESC to quit", program.Output);
            }
        }

        // Started without -verbose: the per-command lines are not printed.
        [Fact]
        public void StartsAndQuitsOnEscape()
        {
            using (var program = new RunningProgram(""))
            {
                program.WaitFor("Press ESC to quit");
                using (var stream = RunningProgram.Connect(program.EZBPort))
                {
                    // A ping answered with 0xDE shows the server works without -verbose.
                    stream.WriteByte(0x55);
                    Assert.Equal(0xDE, stream.ReadByte());
                }
                program.PressEscape();
                // Exit code 0 and the shutdown lines show that ESC ends the program normally.
                Assert.True(program.Process.WaitForExit(20000));
                Assert.Equal(0, program.Process.ExitCode);
                program.WaitFor("TCP Stopped");
                Assert.Contains("Shutting down...", program.Output);
                Assert.DoesNotContain("Ping", program.Output);
                Assert.DoesNotContain("Connection on TTY", program.Output);
            }
        }
    }
}

/*
 * Emulates an EZ-B v4 controller over TCP on a Raspberry Pi. Main parses command-line options into
 * static fields and initialises the GPIO library, then Run starts two TCPServer instances and the
 * UDP Broadcaster; the process stays up until Escape is pressed, when Stop shuts them down. Each
 * EZ-B client gets its own server thread running a byte-command loop that drives GPIO pins and the
 * serial port and acknowledges some commands without acting on them. Each camera client gets an
 * MMALSharp pipeline whose JPEG frames are pushed to it behind a tag and length header.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using MMALSharp;
using MMALSharp.Common.Utility;
using MMALSharp.Components;
using MMALSharp.Config;
using MMALSharp.Handlers;
using MMALSharp.Native;
using MMALSharp.Ports;
using Unosquare.RaspberryIO;
using Unosquare.RaspberryIO.Abstractions;
using Unosquare.WiringPi;

namespace EZBPi
{
    class EZBProgram
    {
        // This software implements the Digital API for EZ-Bv4 
        private readonly int CmdEZBv4 = 0x04;
        private readonly int CmdI2CWrite = 0x0A;
        private readonly int CmdI2CRead = 0x0B;
        private readonly int CmdPing = 0x55;
        /// <summary>
        /// The three digital-port codes are bases of 24-wide ranges whose offset is the GPIO pin,
        /// e.g. 0x64 to 0x7B for on.
        /// </summary>
        private readonly int CmdSetDigitalPortOn = 0x64;
        private readonly int CmdSetDigitalPortOff = 0x7C;
        private readonly int CmdGetDigitalPort = 0x94;
        private readonly int CmdGetFirmwareID = 0xFD; // 253
        private readonly int CmdSoundStreamCmd = 0xFE;
        private readonly int CmdUnknown;

        // EZ-Bv4 Commands
        private readonly int CmdV4GetCPUTemp = 0x03;
        /// <summary>
        /// Sub-command bytes read after CmdEZBv4; they share values with top-level codes such as
        /// 0x0A without conflict because they are only read as the second byte.
        /// </summary>
        private readonly int CmdV4UARTExpansion0Init = 0x05;
        private readonly int CmdV4UARTExpansion0Write = 0x06;
        private readonly int CmdV4UARTExpansion0AvailableBytes = 0x07;
        private readonly int CmdV4UARTExpansion0Read = 0x08;
        private readonly int CmdV4UARTExpansion1Init = 0x09;
        private readonly int CmdV4UARTExpansion1Write = 0x0A;
        private readonly int CmdV4UARTExpansion1AvailableBytes = 0x0B;
        private readonly int CmdV4UARTExpansion1Read = 0x0C;
        private readonly int CmdV4UARTExpansion2Init = 0x0D;
        private readonly int CmdV4UARTExpansion2Write = 0x0E;
        private readonly int CmdV4UARTExpansion2AvailableBytes = 0x0F;
        private readonly int CmdV4UARTExpansion2Read = 0x10;
        private readonly int CmdV4I2CClockSpeed = 0x11;

        /// <summary>
        /// Sub-commands read after CmdSoundStreamCmd.
        /// </summary>
        private readonly int CmdSoundInitStop = 0x00;
        private readonly int CmdSoundLoad = 0x01;
        private readonly int CmdSoundPlay = 0x02;

        /// <summary>
        /// Returned to CmdGetFirmwareID as four bytes from get32Bit.
        /// </summary>
        private readonly int _FIRMWARE_ID = 12;

        /// <summary>
        /// ASCII prefix written before every camera frame.
        /// </summary>
        private readonly byte[] TAG_EZIMAGE = new byte[] { (byte)'E', (byte)'Z', (byte)'I', (byte)'M', (byte)'G' };

        /// <summary>
        /// One serial port serves all three UART expansion command sets; it is shared by every EZ-B
        /// client thread and replaced on each init command.
        /// </summary>
        private SerialPort _serialPort0;

        private TCPServer _CAMServer;
        private TCPServer _EZBServer;
        private Broadcaster _broadcaster;
        /// <summary>
        /// At most one feed thread is kept; a new camera connection aborts and joins the previous
        /// one before starting its own.
        /// </summary>
        private Thread _cameraFeedThread;

        // read from command prompt
        private static string _SERIAL_PORT;
        /// <summary>
        /// Set once by Main before Run; Run and the handlers only read them.
        /// </summary>
        private static bool _verbose = false;
        private static int _portEZB;
        private static int _portCamera;
        private static IPAddress _broadcastAddress;

        private static void Main(string[] args)
        {
            Console.WriteLine("Raspberry EZBPi Version: {0}",
                Assembly.GetExecutingAssembly().GetName().Version);

            EZBProgram ezbPIServer;

            try
            {
                var parser = new CmdLineParser(args);
                // Help is shown for -? or -h, and also without the dash, since DoesExist strips
                // it.
                if (parser.DoesExist("?") || parser.DoesExist("h"))
                {
                    Console.WriteLine("{0} -ezb=<port> -camera=<port> -verbose -serialPort=/dev/serial0 -broadcast=<address>", Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName));
                    return;
                }

                _verbose = parser.DoesExist("verbose");
                // Defaults are EZ-B port 23 and camera port 24; any parsing error, such as a
                // non-numeric port or an unparsable broadcast address, is printed and the program
                // exits before touching hardware.
                _portEZB = parser.GetValue("ezb", 23);
                _portCamera = parser.GetValue("camera", 24);
                _SERIAL_PORT = parser.GetValue("serialPort", "/dev/serial0");
                _broadcastAddress = IPAddress.Parse(parser.GetValue("broadcast", "255.255.255.255"));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                return;
            }

            try
            {
                // Initialises the GPIO abstraction that Pi.Gpio relies on in the digital-port
                // commands; failure ends the program.
                Pi.Init<BootstrapWiringPi>();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Is this a Raspberry Pi?");
                Console.WriteLine(ex);
                return;
            }
            ezbPIServer = new EZBProgram();
            ezbPIServer.Run(_portEZB, _portCamera);
            Console.WriteLine("Press ESC to quit");
            ConsoleKeyInfo cki;
            do
            {
                // ReadKey with intercept keeps keystrokes off the console while the servers keep
                // running on their own threads.
                cki = Console.ReadKey(true);
            } while (cki.Key != ConsoleKey.Escape);

            Console.WriteLine("Shutting down...");
            ezbPIServer.Stop();
        }

        /// <summary>
        /// Prints only in verbose mode; the first argument's ToString is used as a composite format
        /// string, so vals fill its {0} and {1} placeholders.
        /// </summary>
        void Log(object o, params object[] vals)
        {
            if (!_verbose)
                return;

            Console.WriteLine(o.ToString(), vals);
        }

        void Run(int ezbPort, int cameraPort)
        {
            Console.WriteLine($"Verbose logging is: {_verbose}");
            Console.WriteLine($"Serial port is: {_SERIAL_PORT}");

            // Handlers are attached before Start because TCPServer raises OnConnection without a
            // null check for each accepted client.
            _EZBServer = new TCPServer();
            _EZBServer.OnConnection += _EZBServer_OnConnection;
            _EZBServer.OnDisconnect += _EZBServer_OnDisconnect;
            _EZBServer.OnLog += _EZBServer_OnLog;
            _EZBServer.Start(ezbPort);
            Console.WriteLine($"EZ-B Server started on TCP Port: {ezbPort}");
            _CAMServer = new TCPServer();
            _CAMServer.OnConnection += _CAMServer_OnConnection;
            _CAMServer.OnDisconnect += _CAMServer_OnDisconnect;
            _CAMServer.OnLog += _CAMServer_OnLog;
            _CAMServer.Start(cameraPort);
            Console.WriteLine($"Camera Server started on TCP Port: {cameraPort}");

            // Uses the static ports rather than the parameters; Main passes the same values, so
            // the broadcast advertises the ports actually listened on.
            _broadcaster = new Broadcaster(_portEZB, _portCamera, _broadcastAddress);
            _broadcaster.Start();
        }

        void Stop()
        {
            // Stop the TTY server and, optionally, disconnect all clients
            if (_EZBServer.IsRunning)
                _EZBServer.Stop();

            if (_CAMServer.IsRunning)
                _CAMServer.Stop();

            if (_broadcaster.IsRunning)
                _broadcaster.Stop();

            // Camera cleanup runs only if an MMALCamera instance is returned.
            MMALCamera.Instance?.Cleanup();

        }

        void _CAMServer_OnLog(DateTime time, string logTxt)
        {
            Console.WriteLine($"Camera: {logTxt}");
        }
        void _CAMServer_OnDisconnect(int id)
        {
            Console.WriteLine($"Camera disconnected on tty:{id}");
        }

        /// <summary>
        /// Runs on the client's server thread for the whole camera session; returning from it ends
        /// the connection.
        /// </summary>
        void _CAMServer_OnConnection(TcpClient tcpClient, NetworkStream clientStream, int id)
        {
            Log($"Connection on TTY{id}");
            try
            {
                var cam = MMALCamera.Instance;
                MMALCameraConfig.StillResolution = new Resolution(320, 240);

                using (var imgCaptureHandler = new InMemoryImageHandler((bytes) => ImageDataHandler(bytes, tcpClient, clientStream)))
                using (var splitter = new MMALSplitterComponent())
                using (var jpegEncoder = new MMALImageEncoder(imgCaptureHandler))
                using (var nullSink = new MMALNullSinkComponent())
                {
                    // Configure the rest of the splitter pipeline - Splitter component output 0 connected to jpeg encoder, which has a capture handler attached
                    cam.ConfigureCameraSettings();
                    var portConfig = new MMALPortConfig(MMALEncoding.JPEG, MMALEncoding.RGB24, 10);

                    // Only supporting outputting jpegs.
                    jpegEncoder.ConfigureOutputPort(portConfig);

                    cam.Camera.VideoPort.ConnectTo(splitter);
                    splitter.Outputs[0].ConnectTo(jpegEncoder);
                    // The preview output is discarded into a null sink.
                    cam.Camera.PreviewPort.ConnectTo(nullSink);

                    // Cancelling this token is what ends ProcessAsync on the feed thread.
                    var cts = new CancellationTokenSource();

                    if (_cameraFeedThread != null)
                    {
                        _cameraFeedThread.Abort();
                        _cameraFeedThread.Join();
                    }

                    // Processing runs on its own thread so this handler can keep watching the
                    // client; errors there are logged only in verbose mode.
                    _cameraFeedThread = new Thread(() =>
                    {
                        try
                        {
                            cam.ProcessAsync(cam.Camera.VideoPort, cts.Token).Wait();
                        }
                        catch(Exception ex)
                        {
                            Log("Error when processing camera feed: {0}", ex);
                        }
                    });

                    _cameraFeedThread.Start();

                    // After this loop sees the server stopped or the client gone, the token is
                    // cancelled and the using blocks dispose the pipeline components.
                    do
                    {
                        // wait while we have working client
                    } while (_CAMServer.IsRunning && tcpClient.Connected);

                    cts.Cancel();
                }
            }
            catch (Exception ex)
            {
                Log("TCP Server TTY{0}: {1}", id, ex);
            }
            finally
            {
                // Runs on every exit, including after an exception while building the pipeline.
                MMALCamera.Instance?.DisableCamera();
            }


        }

        /// <summary>
        /// Called by InMemoryImageHandler on the feed thread for each complete JPEG. A frame goes
        /// out as the five tag bytes, a four-byte length and the image, e.g. a 12000-byte JPEG
        /// becomes 9 + 12000 bytes; write errors are logged and that frame is dropped.
        /// </summary>
        private void ImageDataHandler(byte[] bytes, TcpClient tcpClient, NetworkStream clientStream)
        {
            try
            {
                // Frames that arrive after the client or server has gone are skipped without
                // logging.
                if (!_CAMServer.IsRunning || !tcpClient.Connected || !clientStream.CanWrite)
                    return;

                clientStream.Write(TAG_EZIMAGE, 0, TAG_EZIMAGE.Length);
                clientStream.Write(get32Bit(bytes.Length), 0, 4);
                clientStream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception ex)
            {
                Log("Error when sending data to client: {0}", ex);
            }
        }

        /// <summary>
        /// Both helpers use BitConverter, so bytes follow the host's byte order, least significant
        /// first on little-endian machines; Convert throws OverflowException for values that do not
        /// fit, such as a negative number or a 16-bit value above 65535.
        /// </summary>
        byte[] get16Bit(int inVal)
        {
            return BitConverter.GetBytes(Convert.ToUInt16(inVal));
        }
        byte[] get32Bit(int inVal)
        {
            return BitConverter.GetBytes(Convert.ToUInt32(inVal));
        }
        void _EZBServer_OnLog(DateTime time, string logTxt)
        {
            Console.WriteLine($"EZB: {logTxt}");
        }
        void _EZBServer_OnDisconnect(int id)
        {
            Console.WriteLine($"EZB disconnected on tty:{id}");
        }
        /// <summary>
        /// One command per loop pass: read a byte, consume its parameters, write any reply. The
        /// loop ends when the server stops or ReadByte reports end of stream, which is raised as an
        /// exception and logged below.
        /// </summary>
        void _EZBServer_OnConnection(TcpClient tcpClient, NetworkStream clientStream, int id)
        {
            try
            {
                Log($"Connection on TTY{id}");

                while (_EZBServer.IsRunning)
                {
                    var cmd = clientStream.ReadByte();

                    if (cmd == -1)
                    {
                        throw new Exception("Disconnected by remote host");
                    }

                    if (cmd == CmdPing)
                    {
                        Log("Ping");
                        // The ping reply is the single byte 0xDE.
                        clientStream.WriteByte(0xDE);
                    }
                    else if (cmd == CmdGetFirmwareID)
                    {
                        clientStream.Write(get32Bit(_FIRMWARE_ID), 0, 4);
                    }
                    else if (cmd == CmdI2CWrite)
                    {
                        Log("I2C Write");
                        // CmdUnknown
                        clientStream.ReadByte();
                        // After one skipped byte, a length byte says how many payload bytes to
                        // read and discard; nothing is sent back.
                        var length = clientStream.ReadByte();
                        for (int i = 0; i < length; i++)
                        {
                            clientStream.ReadByte();
                        }
                    }
                    else if (cmd == CmdI2CRead)
                    {
                        Log("I2C Read");
                        // CmdUnknown
                        clientStream.ReadByte();

                        // The reply has exactly length bytes, each from Random.Next(1, 255) and so
                        // in 1 to 254.
                        var length = clientStream.ReadByte();
                        for (int i = 0; i < length; i++)
                        {
                            // Not implemented, instead returning some noise
                            clientStream.WriteByte((byte)new Random().Next(1, 255));
                        }
                    }
                    else if (cmd >= CmdSetDigitalPortOn && cmd <= CmdSetDigitalPortOn + 23)
                    {
                        // The offset from the range base is the GPIO index, e.g. cmd 0x66 sets
                        // Pi.Gpio[2] as an output and drives it high.
                        var port = cmd - CmdSetDigitalPortOn;
                        Log($"Digital port {port} ON");
                        var portPin = Pi.Gpio[port];
                        portPin.PinMode = GpioPinDriveMode.Output;
                        portPin.Write(true);
                    }
                    else if (cmd >= CmdSetDigitalPortOff && cmd <= CmdSetDigitalPortOff + 23)
                    {
                        // Same layout as the on-range: 0x7C to 0x93 map to pins 0 to 23 driven
                        // low.
                        var port = cmd - CmdSetDigitalPortOff;
                        Log($"Digital port {port} OFF");
                        var portPin = Pi.Gpio[port];
                        portPin.PinMode = GpioPinDriveMode.Output;
                        portPin.Write(false);
                    }
                    else if (cmd >= CmdGetDigitalPort && cmd <= CmdGetDigitalPort + 23)
                    {
                        // Range 0x94 to 0xAB; the pin is read without changing its mode and the
                        // reply is one byte, 0x01 for high and 0x00 for low.
                        var port = cmd - CmdGetDigitalPort;
                        Log($"Return port {port} status");
                        var portPin = Pi.Gpio[port];
                        clientStream.WriteByte(portPin.Read() ? (byte)0x01 : (byte)0x00);
                    }
                    else if (cmd == CmdSoundStreamCmd)
                    {
                        Log("Audio Stream Cmd");
                        // Sound sub-commands are only logged; Load consumes a one-byte length and
                        // that many bytes so the next command byte is read in step, and no reply
                        // is sent.
                        var command = clientStream.ReadByte();
                        if (command == CmdSoundInitStop)
                        {
                            Log("Audio Init/Stop");
                        }
                        else if (command == CmdSoundLoad)
                        {
                            Log("Audio Load");
                            var length = clientStream.ReadByte();
                            // Load the audio data, guess we are not load so we can read and ignore
                            for (int i = 0; i < length; i++)
                            {
                                clientStream.ReadByte();
                            }
                        }
                        else if (command == CmdSoundPlay)
                        {
                            Log("Audio Play");
                        }
                    }
                    else if (cmd == CmdEZBv4)
                    {
                        Log("EZ-B v4 Command");

                        var command = clientStream.ReadByte();
                        if (command == CmdV4GetCPUTemp)
                        {
                            Log("Get CPU temp");
                            // The thermal file holds millidegrees; integer division truncates to
                            // whole degrees, then the scaled value is truncated again, e.g. 47850
                            // gives 47, and 47 times 38.2097 gives 1795, sent as two bytes.
                            var temp = (int)((Convert.ToInt32(File.ReadAllText(@"/sys/class/thermal/thermal_zone0/temp")) / 1000) * 38.20969937305786);
                            clientStream.Write(get16Bit(temp), 0, 2);
                        }
                        else if (command == CmdV4UARTExpansion0Init ||
                            command == CmdV4UARTExpansion1Init ||
                            command == CmdV4UARTExpansion2Init)
                        {
                            Log("UART 0 init");
                            // BitConverter combines the four baud bytes in host order; on a
                            // little-endian Pi the first byte is least significant, so 00 C2 01 00
                            // gives 115200. Any open port is closed and disposed before a new one
                            // is opened on the configured device.
                            byte b1 = (byte)clientStream.ReadByte();
                            byte b2 = (byte)clientStream.ReadByte();
                            byte b3 = (byte)clientStream.ReadByte();
                            byte b4 = (byte)clientStream.ReadByte();
                            UInt32 baud = BitConverter.ToUInt32(new byte[] { b1, b2, b3, b4 }, 0);
                            Log($"Baud: {baud}");


                            if (_serialPort0 != null)
                            {
                                if (_serialPort0.IsOpen)
                                {
                                    _serialPort0.Close();
                                }
                                _serialPort0.Dispose();
                            }
                            _serialPort0 = new SerialPort();
                            _serialPort0.BaudRate = (int)baud;
                            _serialPort0.PortName = _SERIAL_PORT;
                            // Open throws if the device cannot be opened; the exception ends this
                            // client's session through the catch below.
                            _serialPort0.Open();
                        }
                        else if (command == CmdV4UARTExpansion0Write ||
                            command == CmdV4UARTExpansion1Write ||
                            command == CmdV4UARTExpansion2Write)
                        {
                            Log("UART 0 write");
                            byte b1 = (byte)clientStream.ReadByte();
                            byte b2 = (byte)clientStream.ReadByte();
                            // Two length bytes allow up to 65535 payload bytes, which are read
                            // from the client even when no port is open so the command stream
                            // stays in step; an end of stream mid-payload returns -1, stored as
                            // 255.
                            int length = BitConverter.ToUInt16(new byte[] { b1, b2 }, 0);
                            Log($"UART Receiving {length} bytes");
                            var str = new System.Text.StringBuilder();
                            str.Append("Received: ");
                            var data = new byte[length];
                            for (int i = 0; i < length; i++)
                            {
                                var d = (byte)clientStream.ReadByte();
                                data[i] = d;
                                str.AppendFormat("{0:000} ", d);
                            }

                            if (_serialPort0 == null)
                            {
                                Log("UART0 has not been initialized!");
                            }
                            else
                            {
                                _serialPort0.Write(data, 0, data.Length);
                            }
                            Log(str);
                        }
                        else if (command == CmdV4UARTExpansion0AvailableBytes ||
                            command == CmdV4UARTExpansion1AvailableBytes ||
                            command == CmdV4UARTExpansion2AvailableBytes)
                        {
                            Log("UART 0 get available");
                            if (_serialPort0 == null)
                            {
                                Log("UART0 has not been initialized!");
                                clientStream.Write(get16Bit(0), 0, 2);
                            }
                            else
                            {
                                // Reply is two bytes: the serial port's pending byte count, or
                                // zero before any init.
                                clientStream.Write(get16Bit(_serialPort0.BytesToRead), 0, 2);
                            }
                        }
                        else if (command == CmdV4UARTExpansion0Read ||
                            command == CmdV4UARTExpansion1Read ||
                            command == CmdV4UARTExpansion2Read)
                        {
                            Log("UART 0 read");
                            byte b1 = (byte)clientStream.ReadByte();
                            byte b2 = (byte)clientStream.ReadByte();
                            int length = BitConverter.ToUInt16(new byte[] { b1, b2 }, 0);
                            Log($"UART Transmitting {length} bytes");

                            var data = new byte[length];
                            // The reply always has exactly length bytes; without a port they are
                            // zeros, otherwise SerialPort.ReadByte blocks until each byte arrives
                            // from the device.
                            if (_serialPort0 == null)
                            {
                                Log("UART0 has not been initialized!");
                            }
                            else
                            {
                                for (int i = 0; i < length; i++)
                                {
                                    data[i] = (byte)_serialPort0.ReadByte();
                                }
                            }
                            clientStream.Write(data, 0, length);
                        }
                        else if (command == CmdV4I2CClockSpeed)
                        {
                            Log("Set i2c Clock Speed");
                            // The four clock-speed bytes are consumed and not applied.
                            var b1 = clientStream.ReadByte();
                            var b2 = clientStream.ReadByte();
                            var b3 = clientStream.ReadByte();
                            var b4 = clientStream.ReadByte();
                        }
                    }
                    else
                    {
                        // Unknown bytes are logged and skipped; no reply is written.
                        Log("Unknown command: {0}", cmd);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including the end-of-stream one, ends this client's loop;
                // TCPServer then closes the client and raises OnDisconnect.
                Log("TCP Server TTY{0}: {1}", id, ex);
            }
        }
    }
}

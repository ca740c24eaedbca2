// Stand-in for the Raspberry Pi camera library (MMALSharp): this machine has no Pi camera.
// The camera sees the JPEG file named by the environment variable CAMERA_FRAME, else frame.jpg beside this library
// (a blank 320x240 placeholder), and hands its bytes, read anew for each frame, about 10 frames a second,
// to what is connected to the port being processed. It decodes and encodes nothing.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MMALSharp.Common.Utility;
using MMALSharp.Ports;

namespace MMALSharp
{
    public class MMALCamera
    {
        public static MMALCamera Instance { get; } = new MMALCamera();

        public MMALCameraComponent Camera { get; } = new MMALCameraComponent();

        // Nothing to set up or release: there is no camera device behind this stand-in.
        public void ConfigureCameraSettings()
        {
        }

        public void DisableCamera()
        {
        }

        public void Cleanup()
        {
        }

        public Task ProcessAsync(MMALPort port, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                var frameFile = Environment.GetEnvironmentVariable("CAMERA_FRAME")
                    ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "frame.jpg");
                while (!cancellationToken.IsCancellationRequested)
                {
                    port.Send(File.ReadAllBytes(frameFile));
                    cancellationToken.WaitHandle.WaitOne(100);
                }
            });
        }
    }

    public class MMALCameraComponent
    {
        public MMALPort VideoPort { get; } = new MMALPort();

        public MMALPort PreviewPort { get; } = new MMALPort();
    }
}

namespace MMALSharp.Config
{
    public static class MMALCameraConfig
    {
        public static Resolution StillResolution { get; set; }
    }
}

namespace MMALSharp.Common.Utility
{
    // The frames come from a file, at the size it has.
    public struct Resolution
    {
        public Resolution(int width, int height)
        {
        }
    }
}

// Stand-in for the Raspberry Pi camera library (MMALSharp): components, ports and capture handlers.
// A port passes each frame to the component connected to it; the splitter passes it to its output,
// the image encoder hands it to its capture handler buffer by buffer, in more than one chunk a frame,
// as camera buffers arrive; the null sink drops it.
using System;
using MMALSharp.Handlers;
using MMALSharp.Native;
using MMALSharp.Ports;

namespace MMALSharp.Components
{
    public abstract class MMALComponentBase : IDisposable
    {
        internal abstract void Receive(byte[] frame);

        public virtual void Dispose()
        {
        }
    }

    public class MMALSplitterComponent : MMALComponentBase
    {
        public MMALPort[] Outputs { get; } = { new MMALPort() };

        internal override void Receive(byte[] frame)
        {
            foreach (var output in Outputs)
                output.Send(frame);
        }
    }

    public class MMALImageEncoder : MMALComponentBase
    {
        private const int BufferSize = 4096;
        private readonly CaptureHandlerProcessorBase _handler;

        public MMALImageEncoder(CaptureHandlerProcessorBase handler)
        {
            _handler = handler;
        }

        // The frames already are the JPEGs that the Pi's encoder gives: there is nothing to configure.
        public void ConfigureOutputPort(MMALPortConfig config)
        {
        }

        internal override void Receive(byte[] frame)
        {
            var size = Math.Max(1, Math.Min(BufferSize, (frame.Length + 1) / 2));
            for (int offset = 0; offset < frame.Length; offset += size)
            {
                var buffer = new byte[Math.Min(size, frame.Length - offset)];
                Array.Copy(frame, offset, buffer, 0, buffer.Length);
                _handler.Process(buffer);
            }
        }
    }

    public class MMALNullSinkComponent : MMALComponentBase
    {
        internal override void Receive(byte[] frame)
        {
        }
    }
}

namespace MMALSharp.Ports
{
    public class MMALPort
    {
        private Components.MMALComponentBase _connectedComponent;

        public void ConnectTo(Components.MMALComponentBase component)
        {
            _connectedComponent = component;
        }

        internal void Send(byte[] frame)
        {
            _connectedComponent?.Receive(frame);
        }
    }

    public class MMALPortConfig
    {
        public MMALPortConfig(MMALEncoding encodingType, MMALEncoding pixelFormat, int quality)
        {
        }
    }
}

namespace MMALSharp.Native
{
    public enum MMALEncoding
    {
        JPEG,
        RGB24
    }
}

namespace MMALSharp.Handlers
{
    public abstract class CaptureHandlerProcessorBase : IDisposable
    {
        public abstract void Process(byte[] data);

        public abstract void PostProcess();

        public abstract void Dispose();

        public abstract string TotalProcessed();
    }
}

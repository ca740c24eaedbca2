/*
 * Gathers encoder output chunks into one buffer; when a chunk ends with the JPEG end-of-image
 * marker FF D9, a copy of the whole buffered frame goes to the callback and the buffer is cleared
 * for the next frame. The other overrides do nothing.
 */
using System;
using System.Collections.Generic;
using MMALSharp.Common.Utility;
using MMALSharp.Handlers;

namespace EZBPi
{
    public class InMemoryImageHandler : CaptureHandlerProcessorBase
    {
        private readonly Action<byte[]> _newFrameDataHandler;
        public List<byte> WorkingData { get; set; }
        public InMemoryImageHandler(Action<byte[]> newFrameDataHandler)
        {
            WorkingData = new List<byte>();
            _newFrameDataHandler = newFrameDataHandler;
        }
        public override void Process(byte[] data)
        {
            WorkingData.AddRange(data);
            if (data.Length > 1 && data[data.Length - 2] == 0xFF && data[data.Length - 1] == 0xD9)
            {
                _newFrameDataHandler(WorkingData.ToArray());
                WorkingData.Clear();
            }
        }

        public override void PostProcess()
        {
            
        }

        public override void Dispose()
        {

        }

        public override string TotalProcessed()
        {
            return string.Empty;
        }
    }
}

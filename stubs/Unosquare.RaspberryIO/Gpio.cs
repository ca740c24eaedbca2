// Stand-in for the Raspberry Pi's GPIO (Unosquare.RaspberryIO and Unosquare.WiringPi): this machine has no GPIO header.
// Each pin only keeps the level last written to it, and Read() returns that level.
using System.Linq;
using Unosquare.RaspberryIO.Abstractions;

namespace Unosquare.RaspberryIO
{
    public static class Pi
    {
        public static GpioPin[] Gpio { get; private set; }

        public static void Init<T>() where T : new()
        {
            new T();
            Gpio = Enumerable.Range(0, 28).Select(n => new GpioPin()).ToArray();
        }
    }
}

namespace Unosquare.RaspberryIO.Abstractions
{
    public enum GpioPinDriveMode
    {
        Input,
        Output
    }

    public class GpioPin
    {
        private bool _level;

        public GpioPinDriveMode PinMode { get; set; }

        public void Write(bool value)
        {
            _level = value;
        }

        public bool Read()
        {
            return _level;
        }
    }
}

namespace Unosquare.WiringPi
{
    // Stand-in for the WiringPi bootstrap: there is no native GPIO library to load here.
    public class BootstrapWiringPi
    {
    }
}

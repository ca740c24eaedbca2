#!/usr/bin/env bash
# Start script for a machine that is not a Raspberry Pi: runs EZBPi with stand-ins for the Pi's UART and CPU thermal sensor.
# UART: socat joins two pseudo-terminals; the program opens /tmp/ezbpi_serial, and whatever plays the device
# reads and writes /tmp/ezbpi_serial_device. ptyserial.so (LD_PRELOAD) lets Mono's SerialPort open a pty.
# CPU thermal sensor: stubs/thermal is bound over /sys/class/thermal in the program's own mount namespace (needs root).
# Usage: stubs/start.sh [options]   (the user's options come first, so they win over the ones added here)
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
[ -f "$stubs/ptyserial.so" ] || gcc -shared -fPIC -o "$stubs/ptyserial.so" "$stubs/ptyserial.c" -ldl
rm -f /tmp/ezbpi_serial /tmp/ezbpi_serial_device
socat pty,raw,echo=0,link=/tmp/ezbpi_serial pty,raw,echo=0,link=/tmp/ezbpi_serial_device &
socat_pid=$!
trap 'kill $socat_pid 2>/dev/null' EXIT
while [ ! -e /tmp/ezbpi_serial ] || [ ! -e /tmp/ezbpi_serial_device ]; do sleep 0.1; done
unshare -m sh -c 'mount --bind "$0/thermal" /sys/class/thermal && exec env LD_PRELOAD="$0/ptyserial.so" mono "$@"' \
    "$stubs" "$stubs/../src/bin/Debug/net48/EZBPi.exe" "$@" -serialPort=/tmp/ezbpi_serial -broadcast=127.0.0.1

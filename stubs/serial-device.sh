#!/usr/bin/env bash
# Stand-in for a serial device: no serial port exists on these machines. Builds the modem-line
# shim (modemlines.c) and makes a pseudo-terminal pair with socat: one end linked where Mono's
# port list finds it, the other end for you or a test to act as the device. Runs until stopped.
# Use: stubs/serial-device.sh [port, default /dev/ttyUSB9] [device end, default /tmp/ttyUSB9.device]
set -e
port=${1:-/dev/ttyUSB9}
device=${2:-/tmp/$(basename "$port").device}
shim=${TMPDIR:-/tmp}/modemlines.so
gcc -shared -fPIC -o "$shim" "$(dirname "$0")/modemlines.c" -ldl
echo "Serial port: $port  Device end: $device"
echo "Start the bridge with the shim:  LD_PRELOAD=$shim mono CalsaZa.exe"
echo "Open $port with parity none (a pty has no parity), then read and write $device as the device."
exec socat pty,raw,echo=0,link="$port" pty,raw,echo=0,link="$device"

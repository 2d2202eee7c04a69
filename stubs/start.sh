#!/usr/bin/env bash
# Start command: builds the firmware and runs it in a run folder (by default run/ at the top of the
# checkout), with its serial devices played by serial_devices.py and the board and SPI devices by
# the program's stubs. It writes starting readings that keep the float out of its fault checks.
# MINICPF_DLL may name a program already built, in place of the build.
top=$(cd "$(dirname "$0")/.." && pwd)
run=${1:-$top/run}
mkdir -p "$run" && cd "$run" || exit 1
dll=${MINICPF_DLL:-}
if [ -z "$dll" ]; then
    dotnet build "$top/miniCPF.csproj" -nologo -v q || exit 1
    dll=$top/bin/Debug/net10.0/miniCPF.dll
fi
echo 77 > mts-mm
echo 3.4753 3.5 0.5 0.4 0.4 0 0 0 > cn0254-volts
echo 3.59 > dgh-reading
rm -f COM1 COM2 COM3 console console.log elmo-commands
python3 "$top/stubs/serial_devices.py" &
trap 'kill $!' EXIT
while [ ! -e COM3 ]; do sleep 0.1; done
dotnet "$dll"

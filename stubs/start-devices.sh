#!/usr/bin/env bash
# Starts the device stand-in (stubs/DeviceStandIn) in place of the scale and the PLCs: two socat
# pty pairs under /tmp/pcmanualscale (scale <-> scale-device, plc <-> plc-device) and the Modbus PLC
# on 127.0.0.1:5020. Type load <kg>, confirm or quit; quitting ends the socat processes too.
set -euo pipefail
dir=/tmp/pcmanualscale
mkdir -p "$dir"
socat pty,raw,echo=0,link="$dir/scale" pty,raw,echo=0,link="$dir/scale-device" &
scale=$!
socat pty,raw,echo=0,link="$dir/plc" pty,raw,echo=0,link="$dir/plc-device" &
plc=$!
trap 'kill $scale $plc 2>/dev/null || true' EXIT
while [ ! -e "$dir/scale-device" ] || [ ! -e "$dir/plc-device" ]; do sleep 0.1; done
dotnet run --project "$(dirname "$0")/DeviceStandIn" -- "$dir/scale-device" "$dir/plc-device" 5020

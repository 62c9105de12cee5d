#!/usr/bin/env bash
# Stand-in for the cable and the device: a socat pseudo-terminal pair, with the device stand-in
# (stubs/DeviceStandIn) on one end and the library's port on the other.
# Usage: bash stubs/device.sh [gif names...]   (DEVICE_DIR sets the folder, default /tmp/device)
set -euo pipefail
DIR=${DEVICE_DIR:-/tmp/device}
mkdir -p "$DIR"
rm -f "$DIR/device" "$DIR/port"

socat pty,raw,echo=0,link="$DIR/device" pty,raw,echo=0,link="$DIR/port" &
SOCAT=$!
trap 'kill $SOCAT 2>/dev/null || true' EXIT

for _ in $(seq 50); do
    [ -e "$DIR/device" ] && [ -e "$DIR/port" ] && break
    sleep 0.1
done
[ -e "$DIR/device" ] && [ -e "$DIR/port" ] || { echo "socat made no pair in $DIR" >&2; exit 1; }

echo "the library's side is $DIR/port"
dotnet run --project "$(dirname "$0")/DeviceStandIn" -- "$DIR/device" "$@"

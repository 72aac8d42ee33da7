#!/usr/bin/env bash
# Stand-in for the GPS receiver (a device that can't be had here): creates a pseudo-terminal
# at the port that src/synevia.inf names and, once the program opens it, writes the NMEA
# sentences of a track file into it, one fix a second; then it ends. Needs socat.
# Usage: stubs/gps-receiver.sh [port, default /tmp/synevia-gps] [track, default stubs/track.nmea]
if [ "$1" = --feed ]; then
    while read -r line; do
        printf '%s\r\n' "$line"
        sleep 1
    done < "$2"
    exit 0
fi
here=$(cd "$(dirname "$0")" && pwd)
port=${1:-/tmp/synevia-gps}
track=$(realpath "${2:-$here/track.nmea}")
exec socat pty,link="$port",raw,echo=0,wait-slave EXEC:"$here/gps-receiver.sh --feed $track"

#!/usr/bin/env bash
# Builds the rtmidi stand-in (rtmidi.c) as librtmidi.so into the given folder, which should be the
# folder of the program's executable: NativeDllLoader loads librtmidi.so from there.
# Usage: stubs/rtmidi/build.sh <output folder>
set -euo pipefail
if [ $# -ne 1 ]; then
  echo "usage: $0 <output folder>" >&2
  exit 2
fi
mkdir -p "$1"
gcc -shared -fPIC -O2 -Wall -o "$1/librtmidi.so" "$(dirname "$0")/rtmidi.c" -lpthread
echo "built $1/librtmidi.so"

#!/usr/bin/env bash
# Builds the stand-ins and runs COMMAND with the modem-line stand-in preloaded.
# Usage: stubs/standins.sh [--start] COMMAND...
# With --start it also runs the card-reader stand-in with old firmware on /dev/ttyUSB9 and the
# SIR stand-in, registered as the "SafeToolSir" autostart entry, and ends them when COMMAND ends.
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$stubs/bin"
gcc -shared -fPIC -o "$stubs/bin/modemlines.so" "$stubs/modemlines.c" -ldl
gcc -o "$stubs/bin/Sir" "$stubs/Sir.c"

start=false
if [ "$1" = "--start" ]; then
    start=true
    shift
    python3 "$stubs/reader.py" /dev/ttyUSB9 "PGM0487 V1.3" &
    reader=$!
    csharp -e "Microsoft.Win32.Registry.SetValue(@\"HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Run\", \"SafeToolSir\", \"$stubs/bin/Sir\");"
    "$stubs/bin/Sir" &
fi

set +e
LD_PRELOAD="$stubs/bin/modemlines.so" "$@"
status=$?
if $start; then
    kill "$reader"
    pkill -x Sir
fi
exit $status

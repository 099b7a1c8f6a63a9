#!/bin/sh
# Starts VeltaVo on Linux with its host stand-ins: runs setup.sh, puts stubs/ (schtasks, netsh)
# first on PATH and the spooler stand-in on LD_LIBRARY_PATH, then runs the built program under
# Mono from its own folder, inside xvfb-run when there is no X display.
set -e
here="$(cd "$(dirname "$0")" && pwd)"
sh "$here/setup.sh"
export PATH="$here:$PATH" LD_LIBRARY_PATH="$here/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" MONO_IOMAP=all
cd "$here/../src/bin/Debug/net48"
if [ -n "$DISPLAY" ]; then exec mono VeltaVo.exe "$@"; fi
exec xvfb-run -a mono VeltaVo.exe "$@"

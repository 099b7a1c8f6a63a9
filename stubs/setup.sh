#!/bin/sh
# Sets up the host stand-ins that VeltaVo needs on Linux (run as root; safe to run twice):
# builds the spooler stand-in bin/libwinspool.Drv.so, starts cupsd when it is not running, and
# creates two raw CUPS queues whose device is the veltavo-capture backend: POS-80 (a receipt
# printer) and Office-Laser (a page printer). Each job they print lands in $VELTAVO_STUBS/printed.
set -e
here="$(cd "$(dirname "$0")" && pwd)"
state="${VELTAVO_STUBS:-/var/lib/veltavo-stubs}"

mkdir -p "$here/bin" "$state/printed"
gcc -shared -fPIC -O2 -o "$here/bin/libwinspool.Drv.so" "$here/winspool.c" -lcups

backends="$(cups-config --serverbin)/backend"
install -m 0700 -o root "$here/veltavo-capture" "$backends/veltavo-capture"

if [ "$(lpstat -r 2>/dev/null)" != "scheduler is running" ]; then
  cupsd
  for i in $(seq 1 50); do [ "$(lpstat -r 2>/dev/null)" = "scheduler is running" ] && break; sleep 0.2; done
fi

for queue in POS-80 Office-Laser; do
  lpadmin -p "$queue" -E -v "veltavo-capture:$state/printed" -m raw 2>/dev/null
  cupsenable "$queue"; cupsaccept "$queue"
done

#!/bin/sh
# Stand-in for the label printer, a device: a CUPS queue that writes PDF files, so the manager
# lists an installed printer and the service's /health finds it. Under Mono, System.Drawing lists
# CUPS queues. Run as root; safe to run again. Queue name: $1, EPSON_L3250 when not given.
set -e
queue=${1:-EPSON_L3250}
if ! command -v lpadmin >/dev/null || [ ! -e /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd ]; then
  apt-get update -qq && apt-get install -y -qq cups printer-driver-cups-pdf >/dev/null
fi
running() { lpstat -r 2>/dev/null | grep -q "is running"; }
running || cupsd
for i in 1 2 3 4 5 6 7 8 9 10; do running && break; sleep 1; done
lpstat -p "$queue" >/dev/null 2>&1 || lpadmin -p "$queue" -E -v cups-pdf:/ -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd
lpstat -p "$queue"

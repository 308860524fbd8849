#!/usr/bin/env bash
# Stand-in for a Windows printer: starts CUPS with one queue named PDF on cups-pdf, so that
# printing from the program's printer dialog ("Yazıcı seç ve yazdır") writes the pages into a PDF
# file (cups-pdf writes to ~/PDF, or /var/spool/cups-pdf/ANONYMOUS for root). Run as root; installs
# Debian's cups and printer-driver-cups-pdf when they are missing.
set -e
if ! command -v cupsd >/dev/null || [ ! -e /usr/lib/cups/backend/cups-pdf ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y cups printer-driver-cups-pdf
fi
pgrep -x cupsd >/dev/null || cupsd
until lpstat -r >/dev/null 2>&1; do sleep 0.5; done
lpadmin -p PDF -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd -o PageSize=A4
lpoptions -d PDF >/dev/null
lpstat -v PDF

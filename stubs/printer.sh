#!/bin/bash
# Stand-in for the sticker printer: CUPS with Debian's PDF printer (printer-driver-cups-pdf).
# Starts cupsd and adds the queue "PDF"; what is printed to it lands as PDF files in $OUT.
set -e
OUT=/tmp/ecosticker-pdf
mkdir -p $OUT
chmod 1777 $OUT
pgrep -x cupsd > /dev/null || cupsd
until lpstat -r > /dev/null 2>&1; do sleep 0.5; done
sed -i "s#^\#\?Out .*#Out $OUT#" /etc/cups/cups-pdf.conf
lpadmin -p PDF -E -v cups-pdf:/ -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd -o PageSize=A4

#!/bin/bash
# Stand-in printer for the test window's print previews: Mono's PrintPreviewDialog needs an
# installed printer. This starts Debian's CUPS with a cups-pdf queue named PDF as the default
# printer (installing the packages when they are missing). Nothing is printed on paper.
set -u
if ! command -v cupsd >/dev/null || [ ! -e /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd ]; then
	apt-get install -y cups printer-driver-cups-pdf >/dev/null || exit 1
fi
pgrep -x cupsd >/dev/null || /usr/sbin/cupsd
for i in 1 2 3 4 5 6 7 8 9 10; do
	lpstat -r 2>/dev/null | grep -q "is running" && break
	sleep 1
done
lpstat -p PDF >/dev/null 2>&1 || lpadmin -p PDF -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd
lpadmin -d PDF

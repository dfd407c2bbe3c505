#!/usr/bin/env bash
# Stand-in for the update server: publishes the byte sizes of DIR/autoupdate/YulgangLogin.exe and
# DIR/autoupdate/yb_zalrotec.dll, then serves DIR over HTTP on ADDRESS, port 80.
# Usage: stubs/update-server.sh DIR ADDRESS
set -e
cd "$1/autoupdate"
stat -c %s YulgangLogin.exe > loginsize.txt
stat -c %s yb_zalrotec.dll > yb_zalrotec_size.txt
exec python3 -m http.server 80 --bind "$2" --directory ..

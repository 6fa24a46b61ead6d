#!/usr/bin/env bash
# Starts POSUpdate as a till would, against the stand-ins of stubs/: bash start.sh [server address]
# Builds if out/ is missing, lays out run/ (layout.sh), serves run/www on Application.xml's address,
# runs the updater in run/install with this script's arguments, then stops the server.
set -e
cd "$(dirname "$0")"
[ -f out/pos-new/POS.net.exe ] || bash build.sh
bash layout.sh run
url=$(sed -n 's:.*<ServerUrl>\(.*\)</ServerUrl>.*:\1:p' run/install/Application.xml)
mono out/server/PosServer.exe "$url" run/www > >(tee run/server.log) &
trap "kill $!" EXIT
until grep -qs listening run/server.log; do sleep 0.2; done
cd run/install
MONO_IOMAP=all mono POSUpdate.exe "$@"

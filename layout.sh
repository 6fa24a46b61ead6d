#!/usr/bin/env bash
# Lays out a till from the build in out/: layout.sh DIR makes DIR/install (POSUpdate.exe and what it
# needs, POS.net.exe V420130101) and DIR/www, the server's folder: POS/POS.net.exe V420130601 and
# POS/POSUpdate.zip, holding that program and a POSUpdate.exe that the update must leave alone.
set -e
out=$(cd "$(dirname "$0")" && pwd)/out
rm -rf "$1"
mkdir -p "$1/install" "$1/www/POS" "$1/zip"
cp -r "$out"/app/* "$out/pos-old/POS.net.exe" "$1/install/"
cp "$out/pos-new/POS.net.exe" "$1/www/POS/"
echo "POSUpdate.exe of the server" > "$1/zip/POSUpdate.exe"
cd "$1/www/POS" && python3 -m zipfile -c POSUpdate.zip POS.net.exe ../../zip/POSUpdate.exe

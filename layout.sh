#!/usr/bin/env bash
# Lays out a till's install folder DIR/install from the build in out/: layout.sh DIR
set -e
out=$(cd "$(dirname "$0")" && pwd)/out
rm -rf "$1"
mkdir -p "$1/install"
cp -r "$out"/app/* "$1/install/"

#!/usr/bin/env bash
# Builds everything, then runs the tests under Mono in a virtual display.
set -e
cd "$(dirname "$0")"
bash build.sh
runner=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
MONO_IOMAP=all xvfb-run -a -s "-screen 0 1024x768x24 -noreset" mono "$runner" out/tests/POSUpdate.Tests.dll -parallel none -noshadow

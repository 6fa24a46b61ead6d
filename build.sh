#!/usr/bin/env bash
# Builds POSUpdate, the stand-ins of stubs/ (POS.net.exe at two versions) and the tests into out/.
set -e
cd "$(dirname "$0")"
build() { dotnet build "$@" -c Release --nologo -v q -clp:NoSummary; }
build src/POSUpdate.csproj -o out/app
build stubs/PosServer/PosServer.csproj -o out/server
build stubs/POS.net/POS.net.csproj -o out/pos-old
build stubs/POS.net/POS.net.csproj -p:PosVersion=V420130601 -o out/pos-new
build tests/POSUpdate.Tests.csproj -o out/tests

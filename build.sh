#!/usr/bin/env bash
# Builds POSUpdate and its tests into out/.
set -e
cd "$(dirname "$0")"
build() { dotnet build "$@" -c Release --nologo -v q -clp:NoSummary; }
build src/POSUpdate.csproj -o out/app
build tests/POSUpdate.Tests.csproj -o out/tests

#!/usr/bin/env bash
# TalvoLia build script.
#   ./build.sh test   build every part and run all tests
#   ./build.sh dist   lay out the install folder dist/ (Server, Host, Launcher, WebUI)
set -euo pipefail
cd "$(dirname "$0")"

case "${1:-test}" in
  test)
    dotnet test tests/TalvoLia.Tests
    ;;
  dist)
    rm -rf dist
    dotnet publish 001_6Server/Server.csproj -c Release -o dist/Server
    dotnet publish 002_Host/Host.csproj -c Release -o dist/Host
    ;;
  *)
    echo "usage: $0 [test|dist]" >&2
    exit 2
    ;;
esac

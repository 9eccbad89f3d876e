#!/usr/bin/env bash
# TalvoLia build script.
#   ./build.sh test   build every part and run all tests
#   ./build.sh dist   lay out the install folder dist/ (Server, Host, Launcher, WebUI)
set -euo pipefail
cd "$(dirname "$0")"

case "${1:-test}" in
  test)
    dotnet test tests/TalvoLia.Tests
    # the launcher and its tests are net48 and run with Mono under Xvfb
    dotnet build 004_LauncherWin -c Release
    dotnet build tests/Launcher.Tests -c Release
    packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
    results=tests/Launcher.Tests/bin/results.xml
    rm -f "$results"
    # Mono may abort while it shuts down after the run: the results file tells whether every test passed
    xvfb-run -a -s "-screen 0 1280x900x24" mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
      tests/Launcher.Tests/bin/dist/Launcher/Launcher.Tests.dll -noshadow -noappdomain -parallel none -xml "$results" || true
    grep -Eq '<assembly [^>]* total="[1-9][0-9]*" passed="[0-9]+" failed="0" skipped="0" time="[^"]*" errors="0"' "$results"
    ;;
  dist)
    rm -rf dist
    dotnet publish 001_6Server/Server.csproj -c Release -o dist/Server
    dotnet publish 002_Host/Host.csproj -c Release -o dist/Host
    003_Launcher/dist-launcher.sh dist
    ;;
  *)
    echo "usage: $0 [test|dist]" >&2
    exit 2
    ;;
esac

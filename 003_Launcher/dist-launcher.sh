#!/bin/sh
# Lays out the launcher and its web UI in <distdir>: <distdir>/Launcher/Launcher.Win.exe (run with mono)
# and <distdir>/WebUI (index.html, help pages and the SignalR client from npm).
set -e
[ -n "$1" ] || { echo "usage: $0 <distdir>" >&2; exit 2; }
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$1"
dist=$(cd "$1" && pwd)
dotnet publish "$here/../004_LauncherWin/Launcher.Win.csproj" -c Release -o "$dist/Launcher" --nologo -v q
signalr="$here/node_modules/@microsoft/signalr/dist/browser"
[ -f "$signalr/signalr.min.js" ] || npm ci --prefix "$here" --no-audit --no-fund
rm -rf "$dist/WebUI"
cp -r "$here/WebUI" "$dist/WebUI"
mkdir -p "$dist/WebUI/signalr"
cp "$signalr/signalr.min.js" "$signalr/signalr.min.js.map" "$dist/WebUI/signalr/"

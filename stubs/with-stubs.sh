#!/bin/sh
# Runs a command beside the stand-ins of stubs/ (see README.md): the LAIR USB devices of devices.umockdev
# (umockdev-run), the native DreamRpc.Wrapper stand-in (built into DreamRpc.Wrapper/bin by `dotnet build`)
# and the update server (update-server/, served by python3's http.server on 127.0.0.1).
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 -m http.server "$port" --bind 127.0.0.1 --directory "$stubs/update-server" >/dev/null 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
trap : INT
until python3 -c "import urllib.request; urllib.request.urlopen('http://127.0.0.1:$port/')" 2>/dev/null; do sleep 0.2; done
export LAIR_UPDATE_URL="http://127.0.0.1:$port"
export LD_LIBRARY_PATH="$stubs/DreamRpc.Wrapper/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
# A .NET process under umockdev-run hangs at start without this (its debugger pipe blocks inside umockdev's lock).
export DOTNET_EnableDiagnostics=0
umockdev-run --device "$stubs/devices.umockdev" -- "$@"

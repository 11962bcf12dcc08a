#!/usr/bin/env bash
# Builds what is missing and starts the program with the host stand-ins (stubs/), on the current
# DISPLAY, or under Xvfb when there is none. The update check asks the update server stand-in
# (stubs/updates), served on 127.0.0.1 while the program runs.
set -e
cd "$(dirname "$0")"
bash stubs/build.sh
dotnet build src -nologo -v q
export LD_LIBRARY_PATH="$PWD/stubs/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export PATH="$PWD/stubs:$PATH"
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 -m http.server "$port" --bind 127.0.0.1 --directory stubs/updates &
server=$!
trap 'kill $server' EXIT
export DESKTOPICONREPAIRTOOL_UPDATE_URI="http://127.0.0.1:$port/"
exe=src/bin/Debug/net48/DesktopIconRepairTool.exe
if [ -n "$DISPLAY" ]; then
    mono "$exe"
else
    xvfb-run -a mono "$exe"
fi

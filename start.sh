#!/usr/bin/env bash
# Builds what is missing and starts the program with the host stand-ins (stubs/), on the current
# DISPLAY, or under Xvfb when there is none.
set -e
cd "$(dirname "$0")"
bash stubs/build.sh
dotnet build src -nologo -v q
export LD_LIBRARY_PATH="$PWD/stubs/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export PATH="$PWD/stubs:$PATH"
exe=src/bin/Debug/net48/DesktopIconRepairTool.exe
if [ -n "$DISPLAY" ]; then
    mono "$exe"
else
    xvfb-run -a mono "$exe"
fi

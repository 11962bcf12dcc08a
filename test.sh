#!/usr/bin/env bash
# Builds the host stand-ins and the program, then runs all tests under xvfb-run, with HOME at a
# fresh folder so that the tests' desktop, backups and caches are their own.
set -e
cd "$(dirname "$0")"
bash stubs/build.sh
dotnet build tests/DesktopIconRepairTool.Tests -nologo -v q
export LD_LIBRARY_PATH="$PWD/stubs/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export PATH="$PWD/stubs:$PATH"
export DOTNET_CLI_HOME="${DOTNET_CLI_HOME:-$HOME}"
# The update tests serve this folder themselves.
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
export DESKTOPICONREPAIRTOOL_UPDATE_URI="http://127.0.0.1:$port/files/"
home=$(mktemp -d)
trap 'rm -rf "$home"' EXIT
HOME="$home" xvfb-run -a dotnet test tests/DesktopIconRepairTool.Tests --no-build -nologo

#!/usr/bin/env bash
# README's start command: builds LANNEVO and the library service stand-in if needed, makes and
# trusts the local certificate once, starts the stand-in on https://localhost (its options are this
# script's arguments), a display where none is set (stubs/display.sh), and runs the program under
# Mono with the Win32 stand-in libraries beside it. On exit it stops what it started.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build -nologo -v q src/LanneVo.csproj
dotnet build -nologo -v q stubs/LibraryServer/LibraryServer.csproj
bash stubs/LibraryServer/cert.sh
source stubs/display.sh
dotnet stubs/LibraryServer/bin/Debug/net10.0/LibraryServer.dll "$@" &
server=$!
trap 'kill "$server" "${display_pids[@]}" 2>/dev/null || true' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null; do
    kill -0 "$server" 2>/dev/null || { echo "The library service stand-in did not start." >&2; exit 1; }
    sleep 0.2
done
mono src/bin/Debug/net48/LanneVo.exe

#!/usr/bin/env bash
# README's test command: builds and runs the tests under Mono, with a display (stubs/display.sh),
# the local certificate and the library service stand-in (started by the tests' fixture).
set -euo pipefail
cd "$(dirname "$0")/.."
bash stubs/LibraryServer/cert.sh
source stubs/display.sh
export XDG_DATA_HOME="$(mktemp -d)"
trap 'kill "${display_pids[@]}" 2>/dev/null || true; rm -rf "$XDG_DATA_HOME"' EXIT
dotnet test tests/LanneVo.Tests.csproj "$@"

#!/usr/bin/env bash
# Builds the plug-in and the stand-ins, starts the services stand-in on 127.0.0.1 and the host program with the
# plug-in; the host reads commands from its window's command line and from standard input.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build -v q -nologo src/RegionToolkit.csproj >&2
dotnet build -v q -nologo stubs/Services/Services.csproj >&2
port=${SERVICES_PORT:-5080}
mono stubs/Services/bin/Debug/net48/Services.exe "$port" >/dev/null &
services=$!
trap 'kill $services 2>/dev/null' EXIT
export REGIONTOOLKIT_SERVICE_URL=http://127.0.0.1:$port MONO_IOMAP=all
host=(mono stubs/AutoCAD/bin/Debug/net48/AutoCAD.exe src/bin/Debug/net48/RegionToolkit.dll)
if [ -n "${DISPLAY:-}" ]; then "${host[@]}"; else xvfb-run -a "${host[@]}"; fi

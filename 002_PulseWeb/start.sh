#!/bin/sh
# Builds the web app with its stand-ins and serves it with xsp4 on 127.0.0.1 (PORT, default 8080). The database is
# 002_PulseWeb/src/App_Data/pulse.db (or PULSE_DB), created from the schema on first start. The SCOM service
# stand-in runs beside it: it loads stubs/ScomService/inventory/*.json and carries out queued work.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
export PULSE_DB="${PULSE_DB:-$root/002_PulseWeb/src/App_Data/pulse.db}"
[ -f "$root/.xsp4/xsp4.exe" ] || "$root/stubs/xsp4-fix/build.sh" "$root/.xsp4"
dotnet build "$root/stubs/WindowsAuth/WindowsAuth.csproj" -v q -nologo
dotnet build "$root/stubs/ScomService/ScomService.csproj" -v q -nologo
mono "$root/stubs/ScomService/bin/ScomService.exe" --inventory "$root/stubs/ScomService/inventory" &
service=$!
trap 'kill $service 2>/dev/null' EXIT INT TERM
cd "$root/002_PulseWeb/src"
MONO_PATH="$root/.xsp4" mono "$root/.xsp4/xsp4.exe" --address 127.0.0.1 --port "${PORT:-8080}" --nonstop

#!/bin/sh
# Builds the web app and serves it with xsp4 on 127.0.0.1 (PORT, default 8080). The database is
# 002_PulseWeb/src/App_Data/pulse.db (or PULSE_DB), created from the schema on first start.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
[ -f "$root/.xsp4/xsp4.exe" ] || "$root/stubs/xsp4-fix/build.sh" "$root/.xsp4"
dotnet build "$root/002_PulseWeb/src/PulseWeb.csproj" -v q -nologo
cd "$root/002_PulseWeb/src"
MONO_PATH="$root/.xsp4" exec mono "$root/.xsp4/xsp4.exe" --address 127.0.0.1 --port "${PORT:-8080}" --nonstop

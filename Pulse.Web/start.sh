#!/bin/sh
# Builds the web app with its stand-ins and serves it with xsp4 on 127.0.0.1 (PORT, default 8080). The database is
# Pulse.Web/src/App_Data/pulse.db (or PULSE_DB), created from the schema on first start. The SCOM service
# stand-in runs beside it, once the app has opened the database: it loads stubs/ScomService/inventory/*.json and
# carries out queued work.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
export PULSE_DB="${PULSE_DB:-$root/Pulse.Web/src/App_Data/pulse.db}"
[ -f "$root/.xsp4/xsp4.exe" ] || "$root/stubs/xsp4-fix/build.sh" "$root/.xsp4"
dotnet build "$root/stubs/WindowsAuth/WindowsAuth.csproj" -v q -nologo
dotnet build "$root/stubs/ScomService/ScomService.csproj" -v q -nologo
cd "$root/Pulse.Web/src"
MONO_PATH="$root/.xsp4" mono "$root/.xsp4/xsp4.exe" --address 127.0.0.1 --port "${PORT:-8080}" --nonstop &
web=$!
trap 'kill $web $service 2>/dev/null' EXIT INT TERM
# The web app's first request opens the database: on the first start it creates it and starts the trial. The
# service opens it after that.
until curl -s -o /dev/null "http://127.0.0.1:${PORT:-8080}/Brand/Logo"; do kill -0 $web; sleep 1; done
mono "$root/stubs/ScomService/bin/ScomService.exe" --inventory "$root/stubs/ScomService/inventory" &
service=$!
wait $web

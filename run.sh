#!/usr/bin/env bash
# Starts the stand-in data service, then the stand-in Excel host with the add-in pointed at it.
# The host reads its commands from standard input (see README.md). Build first: ./build-and-test.sh
set -euo pipefail
cd "$(dirname "$0")"
port="${PORT:-5123}"
mono stubs/DataService/bin/Debug/net48/DataService.exe --port "$port" > dataservice.log 2>&1 &
service=$!
trap 'kill $service 2>/dev/null || true' EXIT
until grep -q listening dataservice.log 2>/dev/null; do sleep 0.2; done
export DALLATEC_DATA_URL="http://127.0.0.1:$port"
export DALLATEC_STATIC_URL="http://127.0.0.1:$port/sheets"
export DALLATEC_AMPLITUDE_URL="http://127.0.0.1:$port"
host=(mono stubs/ExcelHost/bin/Debug/net48/ExcelHost.exe)
if [ -z "${DISPLAY:-}" ]; then host=(xvfb-run -a "${host[@]}"); fi
"${host[@]}"

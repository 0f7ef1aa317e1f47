#!/usr/bin/env bash
# Builds everything, brings up Xvfb (when no display is set) and the stand-in server, then runs the tests.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build JalteTix.slnx
dotnet build stubs/JalteTixServer
pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :97 -screen 0 1280x800x24 -nolisten tcp >/dev/null 2>&1 &
  pids+=($!)
  export DISPLAY=:97
fi
port=${JALTETIX_TEST_PORT:-5099}
dotnet run --project stubs/JalteTixServer --no-build --urls "http://127.0.0.1:$port" >/tmp/jaltetix-test-server.log 2>&1 &
pids+=($!)
for _ in $(seq 60); do
  curl -s -o /dev/null "http://127.0.0.1:$port/api/remote-control/max-session-minutes" && break
  sleep 1
done
export JALTETIX_TEST_SERVER="http://127.0.0.1:$port"
dotnet test JalteTix.slnx --no-build

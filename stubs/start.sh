#!/usr/bin/env bash
# Starts the program on Linux with its stand-ins: builds the solution, puts the stand-in frontend
# pages into the build output when no frontend build is there, starts the backend stand-in and
# points config.ini's [Server] BackendURL at it, then runs the program with mono (under xvfb-run
# and openbox when there is no display). Data lives in ${XDG_CONFIG_HOME:-~/.config}/dorlenex.
set -euo pipefail
cd "$(dirname "$0")/.."
BACKEND_PORT="${BACKEND_PORT:-5080}"
OUT=src/bin/Debug/net48

dotnet build dorlenex.sln -v q -nologo -clp:ErrorsOnly
if [ ! -f "$OUT/frontend/dorlenex/dist/index.html" ]; then
  mkdir -p "$OUT/frontend/dorlenex/dist"
  cp stubs/frontend/*.html "$OUT/frontend/dorlenex/dist/"
fi

dotnet stubs/backend/bin/Debug/net10.0/backend.dll "$BACKEND_PORT" &
BACKEND_PID=$!
trap 'kill $BACKEND_PID 2>/dev/null' EXIT

# On a first run the program would write config.ini without a [Server] section, so the same
# layout (three random tokens) is written here with BackendURL added.
CONFIG="${XDG_CONFIG_HOME:-$HOME/.config}/dorlenex/config.ini"
mkdir -p "$(dirname "$CONFIG")"
token() { od -An -N16 -tx1 /dev/urandom | tr -d ' \n'; }
if [ ! -f "$CONFIG" ]; then
  printf '[Security]\nWebAccessToken=%s\nWebWidgetToken=%s\nDatabaseToken=%s\n' "$(token)" "$(token)" "$(token)" > "$CONFIG"
fi
if ! grep -q '^BackendURL=' "$CONFIG"; then
  printf '\n[Server]\nBackendURL=http://localhost:%s\n' "$BACKEND_PORT" >> "$CONFIG"
fi

if [ -n "${DISPLAY:-}" ]; then
  mono "$OUT/dorlenex.exe"
else
  xvfb-run -a -s "-screen 0 1280x1024x24" sh -c "openbox & exec mono $OUT/dorlenex.exe"
fi

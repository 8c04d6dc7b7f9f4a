#!/usr/bin/env bash
# Starts the downloader against the stand-in mirror in stubs/ (MirrorStub, for BMCLAPI and MCIM):
# builds both, starts the stand-in on 127.0.0.1, points PGL_BMCLAPI and PGL_MCIM at it, puts stubs/
# on PATH (for the explorer.exe stand-in), runs PclPglDownloader.exe with this script's arguments
# (--selftest, --selftest --full, --uitest or none) and stops the stand-in when the program exits.
# PGL_STUB_PORT sets the port (default 18731).
set -u
cd "$(dirname "$0")" || exit 1
port=${PGL_STUB_PORT:-18731}
dotnet build -v q -nologo src >/dev/null && dotnet build -v q -nologo stubs >/dev/null || { echo "build failed: run dotnet build src stubs"; exit 1; }
log=${TMPDIR:-/tmp}/pgl-mirrorstub-$port.log
mono stubs/bin/Debug/net48/MirrorStub.exe "$port" >"$log" 2>&1 &
stub=$!
trap 'kill $stub 2>/dev/null' EXIT
for _ in $(seq 100); do
  (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
  kill -0 $stub 2>/dev/null || { cat "$log"; exit 1; }
  sleep 0.1
done
echo "stand-in mirror on http://127.0.0.1:$port (log: $log)"
export PGL_BMCLAPI=http://127.0.0.1:$port PGL_MCIM=http://127.0.0.1:$port PATH="$PWD/stubs:$PATH"
mono src/bin/Debug/net48/PclPglDownloader.exe "$@"

#!/usr/bin/env bash
# Builds the launcher into COLLECTION/launcher, puts the stand-ins from stubs/ where it looks for
# them and starts it with Mono (under xvfb-run when there is no display).
# Usage: ./start.sh [COLLECTION [launcher arguments]]   COLLECTION defaults to ./collection
set -euo pipefail
repo=$(cd "$(dirname "$0")" && pwd)
root=$(realpath -m "${1:-$repo/collection}")
shift || true
launcher="$root/launcher"
dotnet build "$repo/src/DieHardCollection.csproj" -nologo -v q -o "$launcher"
dotnet build "$repo/stubs/disc-ident/disc-ident.csproj" -nologo -v q -o "$launcher/tools"
cp "$repo/stubs/7zr.exe" "$launcher/tools/"
gcc -shared -fPIC -o "$launcher/libuser32.so" "$repo/stubs/user32/user32.c" -lX11
export PATH="$repo/stubs:$PATH"
if [ -n "${DISPLAY:-}" ]; then exec mono "$launcher/DieHardCollection.exe" "$@"; fi
exec xvfb-run -a -s "-screen 0 1400x900x24" mono "$launcher/DieHardCollection.exe" "$@"

#!/usr/bin/env bash
# Builds the stand-ins that need a native compiler: the compression library stand-in
# (stubs/oo2core) into stubs/out/oo2core_9_win64.dll, the file name the code loads from a game
# folder. Rebuilds only when the source is newer than the output.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p out
if [ ! -f out/oo2core_9_win64.dll ] || [ oo2core/oo2core.c -nt out/oo2core_9_win64.dll ]; then
  gcc -shared -fPIC -O2 -fvisibility=hidden -o out/oo2core_9_win64.dll oo2core/oo2core.c -lz
fi

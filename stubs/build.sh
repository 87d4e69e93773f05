#!/usr/bin/env bash
# Builds the stand-ins that need a native compiler: the compression library stand-in
# (stubs/oo2core) into stubs/out/oo2core_9_win64.dll, the file name the code loads from a game
# folder, and the Lua compiler stand-in (stubs/luacmp) into stubs/out/lib/luacmp.dll, which the
# Sdk's build copies next to its assembly as lib/luacmp.dll. Rebuilds only when the source is newer
# than the output.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p out/lib
if [ ! -f out/oo2core_9_win64.dll ] || [ oo2core/oo2core.c -nt out/oo2core_9_win64.dll ]; then
  gcc -shared -fPIC -O2 -fvisibility=hidden -o out/oo2core_9_win64.dll oo2core/oo2core.c -lz
fi
if [ ! -f out/lib/luacmp.dll ] || [ luacmp/luacmp.c -nt out/lib/luacmp.dll ]; then
  gcc -shared -fPIC -O2 -fvisibility=hidden -I/usr/include/lua5.3 -o out/lib/luacmp.dll luacmp/luacmp.c -llua5.3
fi

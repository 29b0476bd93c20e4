#!/usr/bin/env bash
# Stand-in step, not product code. On a system whose glibc is older than 2.38 (Debian 12), readies the
# desktop build output given as $1 to open its Photino window: builds libphotino-bookworm.so (the three
# missing symbols) into it and marks those version needs of Photino.Native.so weak. Start the desktop
# afterwards with LD_PRELOAD=$1/libphotino-bookworm.so. Nothing to do on glibc 2.38 or newer.
set -euo pipefail
out="$1"
aqui="$(cd "$(dirname "$0")" && pwd)"
gcc -shared -fPIC -O2 -o "$out/libphotino-bookworm.so" "$aqui/glibc238.c"
for so in "$out"/runtimes/linux-*/native/Photino.Native.so; do
  python3 "$aqui/weaken.py" "$so"
done

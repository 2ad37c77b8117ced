#!/usr/bin/env bash
# Builds the stand-ins for cspstat.dll and kernel32.dll into the folder given (default: ./out).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
out=${1:-$here/out}
mkdir -p "$out"
gcc -shared -fPIC -O2 -o "$out/cspstat.dll" "$here/cspstat.c"
gcc -shared -fPIC -O2 -o "$out/kernel32.dll" "$here/kernel32.c"

#!/usr/bin/env bash
# Builds the win32 stand-in under the names the program's DllImports of user32.dll, gdi32.dll
# and kernel32.dll are looked up by on Linux (lib<name>.dll.so, found through LD_LIBRARY_PATH).
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -Wall -Wno-unused-parameter -o libuser32.dll.so win32.c -lpthread
cp libuser32.dll.so libgdi32.dll.so
cp libuser32.dll.so libkernel32.dll.so

#!/bin/sh
# Builds libuser32.so (needs gcc and libx11-dev). Usage: build.sh [output-dir]
set -e
gcc -shared -fPIC -O2 -Wall -o "${1:-$(dirname "$0")}/libuser32.so" "$(dirname "$0")/user32.c" -lX11

#!/usr/bin/env bash
# Builds the host stand-ins libuser32.so and libshell32.so into stubs/bin when missing or older
# than their source.
set -e
cd "$(dirname "$0")"
mkdir -p bin
for lib in user32 shell32; do
    if [ ! bin/lib$lib.so -nt $lib.c ] || [ ! bin/lib$lib.so -nt utf16.h ]; then
        gcc -shared -fPIC -O2 -Wall -o bin/lib$lib.so $lib.c
    fi
done

#!/bin/sh
# Builds the USB host stand-in: one library under the four names that Mono looks up for
# "setupapi.dll", "winusb.dll", "kernel32" and "user32.dll", so that they share one state.
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -Wall -o libsetupapi.so usbhost.c -lX11 -lpthread
for name in winusb kernel32 user32; do
    ln -sf libsetupapi.so lib$name.so
done

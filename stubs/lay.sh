#!/bin/sh
# Lays the stand-ins of stubs/ next to the built program off Windows (called after the build
# with the output folder): the device tools and firmware images under the program's Windows
# relative paths (file names with a backslash), the sample device unless one is there, and
# the window system's stand-in.
set -e
stubs=$(dirname "$0")
out=$1
for tool in VmmHIDTool.exe VmmDPTool64.exe; do
    cp "$stubs/vmmtool.sh" "$out/bin\\$tool"
    chmod +x "$out/bin\\$tool"
done
for image in "$stubs"/*.bin; do
    cp "$image" "$out/bin\\$(basename "$image")"
done
[ -f "$out/device.txt" ] || cp "$stubs/device.txt" "$out/device.txt"
cc -shared -fPIC -o "$out/libuser32.dll.so" "$stubs/user32.c"

#!/bin/sh
# Stand-in for the device tools bin\VmmHIDTool.exe and bin\VmmDPTool64.exe off Windows.
# The attached device is device.txt in the working folder; no file, no device.
#   -s -v           update.log: Ver<device's firmware version>, or Ver0.00.000 with no device
#   -s -dump        dump: the device's "Firmware name:" and "Firmware version:" lines
#   -u [-fr] IMAGE  flashes IMAGE when its firmware name is the device's (Update result: 0 in
#                   update.log, else 1); -fr then resets the device, and VmmHIDTool keeps its
#                   window (this process) open until it is closed
firmware() { grep -e '^Firmware name:' -e '^Firmware version:' "$1" 2>/dev/null; }
name() { grep '^Firmware name:' "$1" 2>/dev/null; }

case "$1 $2" in
"-s -v")
    version=$(sed -n 's/^Firmware version: *//p' device.txt 2>/dev/null)
    [ -f device.txt ] || version=0.00.000
    echo "Ver$version" >update.log ;;
"-s -dump")
    firmware device.txt >dump ;;
-u*)
    for image; do :; done
    if [ -f "$image" ] && [ -f device.txt ] && [ "$(name "$image")" = "$(name device.txt)" ]; then
        { grep -v -e '^Firmware name:' -e '^Firmware version:' device.txt; firmware "$image"; } >device.new
        mv device.new device.txt
        echo "Update result: 0" >update.log
    else
        echo "Update result: 1" >update.log
    fi
    case "$2 $0" in
    "-fr "*VmmHIDTool*)
        trap 'kill $!; wait; exit 0' TERM
        sleep 86400 &
        wait ;;
    esac ;;
esac

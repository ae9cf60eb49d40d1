#!/usr/bin/env bash
# Stand-in drive for trying the program on a machine that has no spare disk.
#
# Core.DriveScanner.BuildDriveSources (src/Core/Snapshots.cs) probes device names that it builds
# from StringTable strings. With the stand-in string table every string is its own member name, so
# on Linux the names probed are relative paths such as CachedText95a, looked up in the directory
# the program is started from. This script makes such a name there, and removes it again:
#   - by default an image file of random bytes;
#   - with --loop (root, where losetup works) a loop device over an image file NAME.img, and NAME
#     as a symbolic link to that loop device, so the program opens a real block device.
#
# usage: stubs/standin-drive.sh create [--loop] [NAME] [SIZE_MIB]   (defaults: CachedText95a, 16)
#        stubs/standin-drive.sh remove [NAME]
set -euo pipefail

action=${1:-}
shift || true
loop=no
if [ "${1:-}" = "--loop" ]; then
    loop=yes
    shift
fi
name=${1:-CachedText95a}
size=${2:-16}

case "$action" in
create)
    if [ -e "$name" ] || [ -L "$name" ]; then
        echo "$name already exists" >&2
        exit 1
    fi
    if [ "$loop" = yes ]; then
        head -c "$((size * 1048576))" /dev/urandom > "$name.img"
        device=$(losetup --show -f "$name.img")
        ln -s "$device" "$name"
        echo "$name -> $device over $name.img, $((size * 1048576)) bytes"
    else
        head -c "$((size * 1048576))" /dev/urandom > "$name"
        echo "$name: image file, $((size * 1048576)) bytes"
    fi
    ;;
remove)
    if [ -L "$name" ]; then
        device=$(readlink "$name")
        case "$device" in
        /dev/loop*) losetup -d "$device" ;;
        esac
        rm -f "$name" "$name.img"
    else
        rm -f "$name"
    fi
    echo "$name removed"
    ;;
*)
    sed -n '2,15p' "$0" | sed 's/^# \{0,1\}//'
    exit 2
    ;;
esac

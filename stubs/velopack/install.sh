#!/usr/bin/env bash
# Stand-in for Velopack's Windows setup: lays out an installed copy of the newest release in FEED
# at DEST (DEST/Update.exe, DEST/current/...), where Velopack's locator looks for it.
# Usage: stubs/velopack/install.sh FEED DEST; then run it: cd DEST/current && ./mono ONYX.exe
set -euo pipefail
mkdir -p "$2"
unzip -qo "$1/ONYX-win-Portable.zip" -d "$2"
chmod +x "$2/current/mono"

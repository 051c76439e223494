#!/usr/bin/env bash
# Stand-in for the service's update feed: makes a release of ONYX Desktop at VERSION in the feed
# folder FEED with Velopack's own vpk tool. Velopack's .NET Framework library takes the Windows
# layout even under Mono, so these are Windows packages holding the program's files and the mono
# it runs on; the Windows updater that vpk puts in them is swapped for the Update.exe stand-in
# (stubs/velopack/Update) through a linked copy of the tool. Usage: release.sh VERSION FEED
set -euo pipefail
version=$1 feed=$(mkdir -p "$2" && cd "$2" && pwd)
here=$(cd "$(dirname "$0")" && pwd) root=$(cd "$(dirname "$0")/../.." && pwd)
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
cp -r "$root/OnyxDesktop/bin/${CONFIGURATION:-Debug}/net48/." "$work/pack"
cp "$(readlink -f "$(command -v mono)")" "$work/pack/mono"
(cd "$root" && dotnet tool restore >/dev/null)
tool=${NUGET_PACKAGES:-$HOME/.nuget/packages}/vpk/1.2.161
mkdir -p "$work/vpk/tools"
cp -al "$tool/tools/net10.0" "$work/vpk/tools/" 2>/dev/null || cp -a "$tool/tools/net10.0" "$work/vpk/tools/"
cp -al "$tool/vendor" "$work/vpk/" 2>/dev/null || cp -a "$tool/vendor" "$work/vpk/"
rm "$work/vpk/vendor/update_x64.exe"
cp "$here/Update/bin/${CONFIGURATION:-Debug}/net48/Update.exe" "$work/vpk/vendor/update_x64.exe"
dotnet "$work/vpk/tools/net10.0/any/vpk.dll" "[win]" pack -u ONYX -v "$version" -r win-x64 -p "$work/pack" -e ONYX.exe -o "$feed" --skip-updates -x

#!/usr/bin/env bash
# Starts AccuInfo under Mono with the host stand-ins in place: the window, or --report [FILE].
set -e
here=$(cd "$(dirname "$0")" && pwd)
dotnet build "$here/src" -nologo -v q
exec "$here/stubs/env.sh" mono "$here/src/bin/Debug/net48/AccuInfo.exe" "$@"

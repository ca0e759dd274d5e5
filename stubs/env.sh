#!/usr/bin/env bash
# Runs a command with AccuInfo's two host stand-ins in place of Windows: the battery device stand-in
# (battery.c, for kernel32.dll and setupapi.dll) and the WMI stand-in (System.Management/), both
# answering from the machine file that ACCUINFO_MACHINE names (default: machine.ini beside this script).
# Usage: stubs/env.sh COMMAND [ARGS...]
set -e
here=$(cd "$(dirname "$0")" && pwd)
bin="$here/bin"
mkdir -p "$bin"
if [ ! -f "$bin/libbattery.so" ] || [ "$here/battery.c" -nt "$bin/libbattery.so" ]; then
  gcc -shared -fPIC -O2 -Wall -o "$bin/libbattery.so" "$here/battery.c"
fi
if [ ! -f "$bin/wmi/System.Management.dll" ] || [ "$here/System.Management/Management.cs" -nt "$bin/wmi/System.Management.dll" ]; then
  dotnet build "$here/System.Management" -nologo -v q -o "$bin/wmi" >/dev/null
fi
# Mono's own config maps kernel32.dll to itself; this copy sends it, and setupapi.dll, to the stand-in.
sed -e '/<dllmap dll="i:kernel32.dll">/,/<\/dllmap>/d' \
    -e "s|</configuration>|\t<dllmap dll=\"i:kernel32.dll\" target=\"$bin/libbattery.so\"/>\n\t<dllmap dll=\"i:setupapi.dll\" target=\"$bin/libbattery.so\"/>\n</configuration>|" \
    /etc/mono/config > "$bin/mono.config"
export MONO_CONFIG="$bin/mono.config"
export MONO_PATH="$bin/wmi${MONO_PATH:+:$MONO_PATH}"
export ACCUINFO_MACHINE="${ACCUINFO_MACHINE:-$here/machine.ini}"
exec "$@"

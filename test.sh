#!/usr/bin/env bash
# Installs what is missing (Debian's mono-complete, libgdiplus, xvfb, gcc), builds AccuInfo and its
# tests, and runs them under Mono with the host stand-ins in place, on a virtual display.
set -e
cd "$(dirname "$0")"
if ! dpkg -s mono-complete libgdiplus xvfb gcc >/dev/null 2>&1; then
  sudo=$([ "$(id -u)" = 0 ] || echo sudo)
  $sudo apt-get update
  $sudo apt-get install -y mono-complete libgdiplus xvfb gcc
fi
stubs/env.sh xvfb-run -a dotnet test tests

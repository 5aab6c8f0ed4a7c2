#!/usr/bin/env bash
# Builds everything, then starts the settings-storage stand-in (port 62389) and the stand-in front host with the
# plug-in (display on ws://127.0.0.1:62388/), all on 127.0.0.1. Type commands to the host; `quit` stops both.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build SousChef.sln -nologo -v quiet
mono stubs/SettingsStorage/bin/Debug/net48/SettingsStorage.exe 62389 &
storage=$!
trap 'kill $storage' EXIT
mono stubs/FrontHost/bin/Debug/net48/FrontHost.exe src/bin/Debug/net48/LormeDor.Front.Plugins.SousChef.dll

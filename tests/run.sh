#!/usr/bin/env bash
# Builds the library, the example, the stand-in terminal and the tests, builds the modem-line
# shim, and runs the tests under Mono with an X display. The tests open their own socat cables.
set -e
cd "$(dirname "$0")/.."
gcc -shared -fPIC -o stubs/modemshim.so stubs/modemshim.c -ldl
dotnet build -nologo -v q example/ApexSerialEcr.Example.csproj
dotnet build -nologo -v q tests/ApexSerialEcr.Tests.csproj
# socat cables left by a run that stopped early would hold this script's output open.
trap 'pkill -f "link=/dev/ttyS8[12] " || true' EXIT
runner=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
LD_PRELOAD="$PWD/stubs/modemshim.so" xvfb-run -a mono "$runner" tests/bin/Debug/net48/ApexSerialEcr.Tests.dll

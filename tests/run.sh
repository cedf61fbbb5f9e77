#!/usr/bin/env bash
# Builds the library, the example, the stand-in terminal and the tests, builds the modem-line
# shim, opens the tests' two socat cables and runs the tests under Mono with an X display. On exit
# it stops the cables that it started, by their process ids.
set -e
cd "$(dirname "$0")/.."
gcc -shared -fPIC -o stubs/modemshim.so stubs/modemshim.c -ldl
dotnet build -nologo -v q example/ApexSerialEcr.Example.csproj
dotnet build -nologo -v q tests/ApexSerialEcr.Tests.csproj
cables=
trap 'kill $cables 2>/dev/null || true' EXIT
for port in /dev/ttyS81 /dev/ttyS82; do
  # A killed socat leaves its links behind; one that points at a reused pty would look ready.
  end=${TMPDIR:-/tmp}/ApexSerialEcr.Tests${port##*/}
  rm -f "$port" "$end"
  socat pty,raw,echo=0,link="$port" pty,raw,echo=0,link="$end" > /dev/null 2>&1 & cables="$cables $!"
done
runner=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
LD_PRELOAD="$PWD/stubs/modemshim.so" xvfb-run -a mono "$runner" tests/bin/Debug/net48/ApexSerialEcr.Tests.dll

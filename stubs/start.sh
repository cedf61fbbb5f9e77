#!/usr/bin/env bash
# Starts the STAND-IN payment terminal: builds the modem-line shim (modemshim.so) and the
# terminal, opens a socat pseudo-terminal pair as the serial cable, starts the terminal on its
# end and prints the library's end. Options after the command go to the terminal (see
# EcrTerminal/StandInTerminal.cs). stop.sh ends what this started.
set -e
cd "$(dirname "$0")"
port=${ECR_PORT:-/dev/ttyS80}
run=${ECR_RUN:-/tmp/apexecr}
mkdir -p "$run"
gcc -shared -fPIC -o modemshim.so modemshim.c -ldl
dotnet build -nologo -v q EcrTerminal/EcrTerminal.csproj > "$run/build.log"
rm -f "$port" "$run/terminal"
socat pty,raw,echo=0,link="$port" pty,raw,echo=0,link="$run/terminal" > "$run/socat.log" 2>&1 & echo $! > "$run/socat.pid"
for i in $(seq 50); do [ -e "$run/terminal" ] && break; sleep 0.1; done
LD_PRELOAD="$PWD/modemshim.so" mono EcrTerminal/bin/Debug/net48/EcrTerminal.exe "$run/terminal" "$@" > "$run/terminal.log" 2>&1 &
echo $! > "$run/terminal.pid"
for i in $(seq 100); do grep -q "Stand-in terminal on" "$run/terminal.log" && break; sleep 0.1; done
cat "$run/terminal.log"
echo "$port"

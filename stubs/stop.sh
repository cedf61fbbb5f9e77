#!/usr/bin/env bash
# Stops the stand-in terminal and the socat pair that start.sh started, by their process ids.
run=${ECR_RUN:-/tmp/apexecr}
for name in terminal socat; do
  [ -f "$run/$name.pid" ] && kill "$(cat "$run/$name.pid")" 2>/dev/null
  rm -f "$run/$name.pid"
done
true

#!/usr/bin/env bash
# Stops the stand-in server started by start.sh (by the pid it wrote in stubs/.state/pid).
S="$(cd "$(dirname "$0")" && pwd)/.state"
if [ -s "$S/pid" ] && kill -0 "$(cat "$S/pid")" 2>/dev/null; then kill "$(cat "$S/pid")"; echo "stopped stand-in server $(cat "$S/pid")" >&2; fi
rm -f "$S/pid" "$S/port"

#!/usr/bin/env bash
# Builds the launcher and its tests, starts the stand-in servers (stubs/), runs the tests under Xvfb.
set -uo pipefail
cd "$(dirname "$0")/.."
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
dotnet build tests/BloodClientLauncher.Tests -v q -nologo || exit 1
line=$(bash stubs/start.sh) || exit 1
export $line
trap 'bash stubs/stop.sh >/dev/null 2>&1' EXIT
xvfb-run -a dotnet test tests/BloodClientLauncher.Tests --no-build 2>&1 | tee /tmp/blood-test.log
rc=${PIPESTATUS[0]}
passed=$(grep -oE 'Passed: +[0-9]+' /tmp/blood-test.log | grep -oE '[0-9]+' | tail -1)
failed=$(grep -oE 'Failed: +[0-9]+' /tmp/blood-test.log | grep -oE '[0-9]+' | tail -1)
echo "${passed:-0} passed, ${failed:-0} failed"
[ "$rc" -eq 0 ] && [ "${passed:-0}" -gt 0 ]

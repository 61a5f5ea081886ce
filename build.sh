#!/usr/bin/env bash
# Builds every part and runs the tests under Mono inside xvfb-run; the last line is "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build Bralador.slnx -c Release -nologo -v q
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
out=tests/Bralador.Tests/bin/Release/net48
rm -f "$out/results.xml"
# The tests get a home of their own, so they neither read nor change the user's settings (Mono's registry,
# ~/.config); a run that hangs is stopped after 40 minutes. They run in the runner's default AppDomain, not
# in one of their own (Mono could hang unloading it), and a crash in native code ends the run at once
# (Mono's gdb backtrace of it can hang).
home=$(mktemp -d)
set +e
HOME="$home" XDG_CONFIG_HOME="$home/.config" MONO_DEBUG=no-gdb-backtrace timeout -k 30 2400 \
  xvfb-run -a mono "$runner" "$out/Bralador.Tests.dll" -noappdomain -parallel none -xml "$out/results.xml" | tee "$out/results.txt"
status=${PIPESTATUS[0]}
set -e
rm -rf "$home"
[ -f "$out/results.xml" ] || { echo "0 passed, 1 failed"; exit 1; }
total=$(grep -o 'total="[0-9]*"' "$out/results.xml" | head -1 | tr -dc 0-9)
failed=$(grep -o 'failed="[0-9]*"' "$out/results.xml" | head -1 | tr -dc 0-9)
errors=$(grep -o 'errors="[0-9]*"' "$out/results.xml" | head -1 | tr -dc 0-9)
skipped=$(grep -o 'skipped="[0-9]*"' "$out/results.xml" | head -1 | tr -dc 0-9)
failed=$(( ${failed:-0} + ${errors:-0} ))
echo "$(( ${total:-0} - failed - ${skipped:-0} )) passed, $failed failed"
[ "$status" -eq 0 ] && [ "$failed" -eq 0 ]

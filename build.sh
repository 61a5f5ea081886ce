#!/usr/bin/env bash
# Builds every part and runs the tests under Mono inside xvfb-run; the last line is "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build Bralador.slnx -c Release -nologo -v q
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
out=tests/Bralador.Tests/bin/Release/net48
# The tests get a home of their own, so they neither read nor change the user's settings (Mono's registry,
# ~/.config); a run that hangs is stopped after 40 minutes. They run in the runner's default AppDomain, not
# in one of their own (Mono could hang unloading it), and a crash in native code ends the run at once
# (Mono's gdb backtrace of it can hang).
run_tests() {
  rm -f "$out/results.xml"
  home=$(mktemp -d)
  set +e
  HOME="$home" XDG_CONFIG_HOME="$home/.config" MONO_DEBUG=no-gdb-backtrace timeout -k 30 2400 \
    xvfb-run -a mono "$runner" "$out/Bralador.Tests.dll" -noappdomain -parallel none -xml "$out/results.xml" 2>&1 \
    | tee "$out/results.txt"
  status=${PIPESTATUS[0]}
  set -e
  rm -rf "$home"
}
count() { n=$(grep -o "$1=\"[0-9]*\"" "$out/results.xml" | head -1 | tr -dc 0-9) || true; echo "${n:-0}"; }
run_tests
# Mono crashing in native code (libgdiplus and fontconfig now and then, on the finalizer thread) runs the tests
# once more, and that run counts; a run with failed tests, or stopped by the timeout, is never run again.
if [ "$status" -ne 124 ] && [ "$status" -ne 137 ] \
  && { [ "$status" -eq 134 ] || [ "$status" -eq 139 ] || grep -q "Native Crash Reporting" "$out/results.txt"; } \
  && { [ ! -f "$out/results.xml" ] || [ "$(( $(count failed) + $(count errors) ))" -eq 0 ]; }; then
  echo "mono crashed in native code (status $status): running the tests once more"
  run_tests
fi
[ -f "$out/results.xml" ] || { echo "0 passed, 1 failed"; exit 1; }
failed=$(( $(count failed) + $(count errors) ))
echo "$(( $(count total) - failed - $(count skipped) )) passed, $failed failed"
[ "$status" -eq 0 ] && [ "$failed" -eq 0 ]

#!/usr/bin/env bash
# Builds every project; `bash build.sh test` also runs the tests under Mono (+ Xvfb).
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build Program.sln -nologo -v q -clp:NoSummary

if [ -f pack.sh ]; then bash pack.sh; fi

if [ "${1:-}" = "test" ]; then
  pkgs=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
  runner="$pkgs/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
  log=$(mktemp)
  set +e
  xvfb-run -a mono "$runner" tests/bin/Debug/net48/RastrNet.Tests.dll -noshadow -parallel none 2>&1 | tee "$log"
  rc=${PIPESTATUS[0]}
  set -e
  total=$(grep -oE 'Total: [0-9]+' "$log" | tail -1 | grep -oE '[0-9]+' || echo 0)
  failed=$(grep -oE 'Failed: [0-9]+' "$log" | tail -1 | grep -oE '[0-9]+' || echo 0)
  errors=$(grep -oE 'Errors: [0-9]+' "$log" | tail -1 | grep -oE '[0-9]+' || echo 0)
  skipped=$(grep -oE 'Skipped: [0-9]+' "$log" | tail -1 | grep -oE '[0-9]+' || echo 0)
  rm -f "$log"
  echo "$((total - failed - skipped)) passed, $((failed + errors)) failed"
  exit $rc
fi

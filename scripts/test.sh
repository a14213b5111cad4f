#!/bin/bash
# Builds and starts the site (start.sh), runs the tests in tests/ against it over HTTP, stops it.
# The last line is "N passed, N failed".
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
"$ROOT/scripts/start.sh" || { "$ROOT/scripts/stop.sh"; echo "0 passed, 1 failed"; exit 1; }
dotnet test "$ROOT/tests/Tests.csproj" -nologo 2>&1 | tee /tmp/drate-run/test.log
status=${PIPESTATUS[0]}
"$ROOT/scripts/stop.sh"
line=$(grep -E "(Passed|Failed)! +- +Failed: +[0-9]+, Passed: +[0-9]+" /tmp/drate-run/test.log | tail -1)
failed=$(sed -E 's/.*Failed: +([0-9]+).*/\1/' <<<"$line"); passed=$(sed -E 's/.*Passed: +([0-9]+).*/\1/' <<<"$line")
echo "${passed:-0} passed, ${failed:-1} failed"
[ "$status" = 0 ] && [ -n "$line" ]

#!/usr/bin/env bash
# Builds the add-in, its stand-ins and the tests, then runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build DallaTec.sln -nologo -v q
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
set +e
# The tests start their own hosts, each with a fresh HOME; this one keeps in-process user data apart.
HOME="$(mktemp -d)" mono "$runner" tests/DallaTec.Tests/bin/Debug/net48/DallaTec.Tests.dll -noshadow -parallel none | tee /tmp/dallatec-tests.log
status=${PIPESTATUS[0]}
set -e
# The runner's summary, as one closing line: "N passed, N failed, N skipped".
awk '/Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+/ {
  gsub(",", ""); for (i = 1; i <= NF; i++) v[$i] = $(i + 1)
  printf "%d passed, %d failed, %d skipped\n", v["Total:"] - v["Failed:"] - v["Skipped:"] - v["Errors:"], v["Failed:"] + v["Errors:"], v["Skipped:"] }' /tmp/dallatec-tests.log | tail -1
exit "$status"

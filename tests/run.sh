#!/usr/bin/env bash
# Builds the app, the relay stand-in and the tests, then runs the tests under mono. Needs an X
# display: run it as the README says, under xvfb-run.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build -nologo -v q tests/BuyaDesk.Tests/BuyaDesk.Tests.csproj
runner=$(dotnet msbuild -nologo tests/BuyaDesk.Tests/BuyaDesk.Tests.csproj -getProperty:PkgNUnit_ConsoleRunner)/tools/nunit3-console.exe
status=0
# The app's own files (recent list, remembered login, keys) go to a fresh folder for each run.
export XDG_DATA_HOME=$(mktemp -d)
# A window manager, where there is one, lets windows minimise (the tray and session indicator).
if command -v openbox >/dev/null; then openbox >/dev/null 2>&1 & wm=$!; sleep 1; fi
MONO_IOMAP=all mono "$runner" --noheader --inprocess --result=TestResult.xml tests/BuyaDesk.Tests/bin/Debug/net48/BuyaDesk.Tests.dll "$@" || status=$?
# The plain closing line, read from the runner's own result file.
run=$(grep -o '<test-run [^>]*>' TestResult.xml)
echo "$(sed -E 's/.* passed="([0-9]+)".*/\1/' <<<"$run") passed, $(sed -E 's/.* failed="([0-9]+)".*/\1/' <<<"$run") failed"
[ -z "${wm:-}" ] || kill "$wm"
rm -rf "$XDG_DATA_HOME"
exit $status

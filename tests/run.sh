#!/usr/bin/env bash
# Builds the solution, then runs every test under Mono inside Xvfb (so that forms can be created).
# Ends with the line "N passed, N failed"; exits non-zero when the build or any test fails.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build ChemToolbox.sln -c Release -nologo -v quiet
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
out=$(mktemp -d)
# The tests install, uninstall and save settings under ApplicationData and LocalApplicationData:
# Mono takes those from XDG_CONFIG_HOME and XDG_DATA_HOME, here kept apart from the real ones.
export XDG_CONFIG_HOME="$out/config" XDG_DATA_HOME="$out/data"
status=0
timeout 900 xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/ChemToolbox.Tests/bin/Release/net48/ChemToolbox.Tests.dll -noshadow -xml "$out/results.xml" || status=$?
passed=$(grep -o '<assembly [^>]*' "$out/results.xml" | grep -o ' passed="[0-9]*"' | grep -o '[0-9]*' || echo 0)
failed=$(grep -o '<assembly [^>]*' "$out/results.xml" | grep -o ' failed="[0-9]*"' | grep -o '[0-9]*' || echo 0)
echo "${passed:-0} passed, ${failed:-0} failed"
rm -rf "$out"
exit $status

#!/usr/bin/env bash
# Installs what is missing, builds, and runs the tests under Xvfb, with a HOME of their own.
# Exits non-zero when a test fails or none ran.
set -euo pipefail
cd "$(dirname "$0")"
if ! dpkg -s mono-complete ca-certificates-mono xvfb xauth xdotool >/dev/null 2>&1; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete ca-certificates-mono xvfb xauth xdotool
fi
dotnet build tests/Launcher.Tests.csproj
runner="$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
home=$(mktemp -d)
trap 'rm -rf "$home"' EXIT
status=0
HOME=$home TMPDIR=$home xvfb-run -a mono "$runner" tests/bin/Debug/net48/Launcher.Tests.dll -noshadow -parallel none "$@" | tee "$home/out" || status=$?
summary=$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' "$home/out" | tail -n 1)
total=$(echo "$summary" | sed -n 's/Total: \([0-9]*\).*/\1/p')
failed=$(echo "$summary" | sed -n 's/.*Errors: \([0-9]*\), Failed: \([0-9]*\).*/\1 \2/p' | awk '{print $1 + $2}')
echo "$((${total:-0} - ${failed:-0})) passed, ${failed:-0} failed"
[ "$status" -eq 0 ] && [ "${total:-0}" -gt 0 ]

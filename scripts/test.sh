#!/usr/bin/env bash
# Builds the solution and runs every test under Mono; prints "N passed, N failed" last.
set -euo pipefail
cd "$(dirname "$0")/.."
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1 MONO_IOMAP=all
export PATH="$PATH:$HOME/.dotnet/tools:$PWD/stubs"
export FONTCONFIG_FILE="$PWD/scripts/fonts.conf"
export ALSA_CONFIG_PATH="$PWD/scripts/alsa-null.conf"
dotnet build PortableManager.sln -c Release -nologo -v q
# A temp folder of this run: the engine folder of another checkout's build (same user) is not removed under it.
export TMPDIR="$(mktemp -d)"
trap 'rm -rf "$TMPDIR"' EXIT
runner=$(ls "$HOME"/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
log=$(mktemp)
status=0
# Windows (and the exe a test starts, which needs a display even for its command-line modes) need
# X: without a display the runner runs under Xvfb.
xvfb=()
[ -n "${DISPLAY:-}" ] || xvfb=(xvfb-run -a -s "-screen 0 1920x1080x24")
"${xvfb[@]}" mono "$runner" tests/PortableManager.Tests/bin/Release/net48/PortableManager.Tests.dll -noshadow -noappdomain 2>&1 | tee "$log" || status=$?
summary=$(grep -E 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' "$log" | tail -n 1 || true)
rm -f "$log"
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$summary")
errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$summary")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$summary")
skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$summary")
if [ -z "$summary" ]; then
    echo "0 passed, 1 failed"
    exit 1
fi
failed=$((failed + errors))
echo "$((total - failed - skipped)) passed, $failed failed"
[ "$status" -eq 0 ] && [ "$failed" -eq 0 ]

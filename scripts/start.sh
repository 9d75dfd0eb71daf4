#!/usr/bin/env bash
# Starts Portable Manager under a virtual X display. Arguments go to the program.
set -euo pipefail
cd "$(dirname "$0")/.."
export PATH="$PATH:$HOME/.dotnet/tools" MONO_IOMAP=all FONTCONFIG_FILE="$PWD/scripts/fonts.conf"
exec xvfb-run -a -s "-screen 0 1920x1080x24" mono src/bin/Release/net48/PortableManager.exe "$@"

#!/usr/bin/env bash
# Starts Portable Manager under a virtual X display. Arguments go to the program.
set -euo pipefail
cd "$(dirname "$0")/.."
export PATH="$PATH:$HOME/.dotnet/tools:$PWD/stubs" MONO_IOMAP=all FONTCONFIG_FILE="$PWD/scripts/fonts.conf"
# A null sound device (scripts/alsa-null.conf) unless another ALSA configuration is named.
export ALSA_CONFIG_PATH="${ALSA_CONFIG_PATH:-$PWD/scripts/alsa-null.conf}"
# The Task Scheduler stand-in unless another is named. PORTABLE_MANAGER_UPSTREAM (the stand-in server,
# README) passes through to the engine as it is set.
export PORTABLE_MANAGER_SCHTASKS="${PORTABLE_MANAGER_SCHTASKS:-$PWD/stubs/schtasks}"
exec xvfb-run -a -s "-screen 0 1920x1080x24" mono src/bin/Release/net48/PortableManager.exe "$@"

#!/usr/bin/env bash
# Installs what building, testing and running Portable Manager needs on a new Debian machine.
# Safe to run again: packages and tools already there are left as they are.
set -euo pipefail
packages=(mono-devel xvfb xauth libgdiplus fonts-nanum imagemagick p7zip-full innoextract msitools)
missing=()
for p in "${packages[@]}"; do
    dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p")
done
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends "${missing[@]}" >/dev/null
fi
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
if ! dotnet tool list --global | grep -qi '^powershell .*7\.6\.10'; then
    dotnet tool install --global PowerShell --version 7.6.10 >/dev/null
fi

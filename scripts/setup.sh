#!/usr/bin/env bash
# Installs from Debian what ElneRia needs to build, run and be tested, where it is missing.
set -euo pipefail
packages=()
command -v mono >/dev/null || packages+=(mono-complete)
command -v pcscd >/dev/null || packages+=(pcscd)
[ -e /usr/lib/pcsc/drivers/serial/libifdvpcd.so ] || packages+=(vsmartcard-vpcd)
command -v Xvfb >/dev/null || packages+=(xvfb)
command -v xdotool >/dev/null || packages+=(xdotool)
if [ ${#packages[@]} -gt 0 ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends "${packages[@]}"
fi
command -v dotnet >/dev/null || { echo "The .NET SDK (dotnet) is needed to build." >&2; exit 1; }

#!/usr/bin/env bash
# Builds the client, its stand-ins and the tests, then runs every test under Xvfb.
# Installs Mono, Xvfb, gcc, trayer (the notification area ./start.sh starts) and the other Debian
# packages the tests use where they are missing.
set -euo pipefail
cd "$(dirname "$0")"
need=()
for pair in mono:mono-complete xvfb-run:xvfb xauth:xauth gcc:gcc sox:sox espeak-ng:espeak-ng trayer:trayer; do
  command -v "${pair%%:*}" >/dev/null 2>&1 || need+=("${pair#*:}")
done
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${need[@]}"
fi
dotnet build DrasaLin/DrasaLin.csproj
dotnet build DrasaLinSetup/DrasaLinSetup.csproj
dotnet build stubs/VoiceService/VoiceService.csproj
xvfb-run -a -s "-screen 0 1280x900x24" dotnet test tests/DrasaLin.Tests/DrasaLin.Tests.csproj

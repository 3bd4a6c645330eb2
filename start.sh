#!/usr/bin/env bash
# Starts the DrasaLin client with the stand-ins of stubs/: "./start.sh [SWITCH...]"; or the setup:
# "./start.sh setup [/quiet]".
#   - No display: a virtual one (Xvfb, :99 unless DISPLAY_NUMBER says otherwise) with trayer as
#     the notification area.
#   - stubs/bin first on PATH (browser, Explorer and Notepad stand-ins).
#   - DRASALIN_AUDIO_DEVICES: the device folder; without it, ~/.drasalin-devices with a spoken
#     microphone and one playback device.
#   - DRASALIN_FOREGROUND_PID_FILE: the file holding the foreground window's process id.
#   - The client runs from stubs/System32, where it finds WindowsPowerShell/v1.0/powershell.exe.
set -euo pipefail
root="$(cd "$(dirname "$0")" && pwd)"
[ -f "$root/001_DrasaLin/bin/Debug/net48/DrasaLin.exe" ] || dotnet build "$root/001_DrasaLin/DrasaLin.csproj" >/dev/null
export PATH="$root/stubs/bin:$PATH"
export MONO_IOMAP=all
export DRASALIN_FOREGROUND_PID_FILE="${DRASALIN_FOREGROUND_PID_FILE:-$HOME/.drasalin-foreground-pid}"
if [ -z "${DRASALIN_AUDIO_DEVICES:-}" ]; then
  export DRASALIN_AUDIO_DEVICES="$HOME/.drasalin-devices"
  if [ ! -d "$DRASALIN_AUDIO_DEVICES" ]; then
    mkdir -p "$DRASALIN_AUDIO_DEVICES/capture" "$DRASALIN_AUDIO_DEVICES/playback"
    espeak-ng -w "$DRASALIN_AUDIO_DEVICES/capture/Speech Microphone.wav" "This is the DrasaLin test microphone. One, two, three, four, five."
    : > "$DRASALIN_AUDIO_DEVICES/playback/Speakers.wav"
  fi
fi
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=":${DISPLAY_NUMBER:-99}"
  if ! xdpyinfo >/dev/null 2>&1; then
    Xvfb "$DISPLAY" -screen 0 1280x900x24 >/dev/null 2>&1 &
    sleep 1
    trayer --edge top --align right --widthtype pixel --width 120 --height 32 >/dev/null 2>&1 &
    sleep 1
  fi
fi
cd "$root/stubs/System32"
if [ "${1:-}" = "setup" ]; then
  shift
  [ -f "$root/002_DrasaLinSetup/bin/Debug/net48/DrasaLinSetup.exe" ] || dotnet build "$root/002_DrasaLinSetup/DrasaLinSetup.csproj" >/dev/null
  exec mono "$root/002_DrasaLinSetup/bin/Debug/net48/DrasaLinSetup.exe" "$@"
fi
exec mono "$root/001_DrasaLin/bin/Debug/net48/DrasaLin.exe" "$@"

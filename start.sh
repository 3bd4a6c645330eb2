#!/usr/bin/env bash
# Starts the DrasaLin client with the stand-ins of stubs/: "./start.sh [SWITCH...]"; or the setup:
# "./start.sh setup [/quiet]".
#   - No display: a virtual one (Xvfb, :99 unless DISPLAY_NUMBER says otherwise) with trayer as
#     the notification area.
#   - stubs/bin first on PATH (browser, Explorer and Notepad stand-ins).
#   - DRASALIN_AUDIO_DEVICES: the device folder; without it, ~/.drasalin-devices with a spoken
#     microphone and one playback device.
#   - DRASALIN_FOREGROUND_PID_FILE: the file holding the foreground window's process id;
#     DRASALIN_KEYS_DOWN_FILE: the file listing the virtual-key codes held down.
#   - The client runs from stubs/System32, where it finds WindowsPowerShell/v1.0/powershell.exe.
#   - The voice service stand-in (stubs/VoiceService) runs or is started, data in
#     VOICE_STANDIN_DATA (default /tmp/drasalin-voice-standin); https_proxy points at it.
set -euo pipefail
root="$(cd "$(dirname "$0")" && pwd)"
[ -f "$root/DrasaLin/bin/Debug/net48/DrasaLin.exe" ] || dotnet build "$root/DrasaLin/DrasaLin.csproj" >/dev/null
export PATH="$root/stubs/bin:$PATH"
export MONO_IOMAP=all
export DRASALIN_FOREGROUND_PID_FILE="${DRASALIN_FOREGROUND_PID_FILE:-$HOME/.drasalin-foreground-pid}"
export DRASALIN_KEYS_DOWN_FILE="${DRASALIN_KEYS_DOWN_FILE:-$HOME/.drasalin-keys-down}"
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
# The voice service stand-in: started unless it already runs; Mono trusts its CA and reaches the
# fixed host name through its proxy. The setup it serves as the update is the one built here.
export VOICE_STANDIN_DATA="${VOICE_STANDIN_DATA:-${TMPDIR:-/tmp}/drasalin-voice-standin}"
voice="$root/stubs/VoiceService/bin/Debug/net10.0/VoiceService.dll"
[ -f "$voice" ] || dotnet build "$root/stubs/VoiceService" >/dev/null
[ -f "$root/DrasaLinSetup/bin/Debug/net48/DrasaLinSetup.exe" ] || dotnet build "$root/DrasaLinSetup/DrasaLinSetup.csproj" >/dev/null
if ! dotnet "$voice" status >/dev/null 2>&1; then
  mkdir -p "$VOICE_STANDIN_DATA"
  nohup dotnet "$voice" serve --installer "$root/DrasaLinSetup/bin/Debug/net48/DrasaLinSetup.exe" > "$VOICE_STANDIN_DATA/service.log" 2>&1 &
  for _ in $(seq 60); do grep -q VOICE_STANDIN_READY=YES "$VOICE_STANDIN_DATA/service.log" 2>/dev/null && break; sleep 0.5; done
fi
cert-sync --quiet --user "$VOICE_STANDIN_DATA/ca.pem" >/dev/null 2>&1 || true
# Windows PowerShell's stand-in runs the updater's script in PowerShell 7.
export PATH="$PATH:${DRASALIN_PWSH_DIR:-/tmp/drasalin-pwsh}"
command -v pwsh >/dev/null 2>&1 || dotnet tool install --tool-path "${DRASALIN_PWSH_DIR:-/tmp/drasalin-pwsh}" PowerShell --version 7.6.10 >/dev/null
export https_proxy="http://${VOICE_STANDIN_HOST:-127.0.0.1}:${VOICE_STANDIN_PROXY_PORT:-18080}"
cd "$root/stubs/System32"
if [ "${1:-}" = "setup" ]; then
  shift
  [ -f "$root/DrasaLinSetup/bin/Debug/net48/DrasaLinSetup.exe" ] || dotnet build "$root/DrasaLinSetup/DrasaLinSetup.csproj" >/dev/null
  exec mono "$root/DrasaLinSetup/bin/Debug/net48/DrasaLinSetup.exe" "$@"
fi
exec mono "$root/DrasaLin/bin/Debug/net48/DrasaLin.exe" "$@"
